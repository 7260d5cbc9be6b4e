/*
 * Owner-drawn WinForms controls for a themed window: a flat button, a rounded panel, a
 * logo-and-wordmark header, a status pill, a switch-style checkbox, a capped activity log, a
 * padded text field and a segmented selector. Each control turns on UserPaint with double
 * buffering, clears to its parent's BackColor (Theme.Bg when it has no parent), then fills a
 * Ui.Round path built from a rectangle inset by half a pixel. Hover, press and focus state live in
 * per-control fields that mouse and focus overrides set before calling Invalidate, so the next
 * OnPaint reads them. Colours come from Theme and sizes from the Ui helpers.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;

// ---------------------------------------------------------------------------
// Owner-drawn controls. The stock WinForms look (FlatStyle.Standard buttons,
// checkboxes, the plain bordered ListBox) doesn't agree with a themed window,
// so everything the window uses is drawn here.
//
// Each control clears to its parent's background colour itself before
// drawing its rounded shape, so the corners blend into whatever it sits on.
// ---------------------------------------------------------------------------

class FlatBtn : Button
{
    /// <summary>
    /// over is set while the pointer is inside and down while the left button is held; OnPaint
    /// checks down first, then over, so a pressed button shows DownFill even while hovered.
    /// </summary>
    bool over, down;
    /// <summary>
    /// These are plain fields, so assigning one does not repaint; call Invalidate after changing
    /// them.
    /// </summary>
    public Color Fill = Theme.Btn, HoverFill = Theme.BtnHi, DownFill = Theme.BtnLo;
    public Color TextColor = Theme.Text, Border = Color.Empty;
    public float Radius = 8f;

    public FlatBtn()
    {
        // UserPaint with AllPaintingInWmPaint sends all drawing through OnPaint, and double
        // buffering hides the clear-then-fill sequence from view.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        Cursor = Cursors.Hand;
        // Replaces the field initializer's 8f, so every new button starts with Ui.S(8).
        Radius = Ui.S(8);
    }

    protected override void OnMouseEnter(EventArgs e) { over = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears down, so dragging off with the button held shows the normal fill rather
    /// than the pressed one.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { over = false; down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) { down = true; Invalidate(); }
        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    /// <summary>
    /// Clearing both flags on disable stops a stale hover or press look from reappearing when the
    /// button is re-enabled.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { if (!Enabled) { over = false; down = false; } Invalidate(); base.OnEnabledChanged(e); }
    /// <summary>
    /// Focus changes repaint because the focus ring is drawn in OnPaint.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Color pb = (Parent != null) ? Parent.BackColor : Theme.Bg;
        g.Clear(pb);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // When disabled, hover and press are ignored and Fill is blended toward the parent colour
        // instead.
        Color fill = !Enabled ? Theme.Blend(Fill, pb, 0.4) : (down ? DownFill : (over ? HoverFill : Fill));
        Color txt = Enabled ? TextColor : Theme.Blend(TextColor, pb, 0.45);

        // The half-pixel origin and the 1.5 shrink keep the antialiased outline inside the client
        // area.
        RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using (GraphicsPath p = Ui.Round(r, Radius))
        {
            using (SolidBrush b = new SolidBrush(fill))
                g.FillPath(b, p);
            // The focus ring replaces the Border outline rather than adding to it, so a focused
            // button never shows Border.
            if (Focused && ShowFocusCues && Enabled)
            {
                // Ring width is Ui.Scale times 1.5 with a floor of 1; a scale of 2 gives a 3-pixel
                // pen.
                using (Pen pen = new Pen(Theme.Accent, Math.Max(1f, Ui.Scale * 1.5f)))
                    g.DrawPath(pen, p);
            }
            else if (Border != Color.Empty)
            {
                using (Pen pen = new Pen(Enabled ? Border : Theme.Blend(Border, pb, 0.5)))
                    g.DrawPath(pen, p);
            }
        }

        // Text is centred on one line across the whole client rectangle; NoPrefix shows an
        // ampersand literally, and EndEllipsis trims long captions.
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, txt,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
            TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}

// A bordered panel that actually paints its border — Panel.BorderStyle only
// gives 1px system borders that ignore the theme.
class Card : Panel
{
    public Color BorderColor = Theme.Line;
    public float Radius = 10f;

    public Card()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Panel;
        Radius = Ui.S(10);
    }

    /// <summary>
    /// Drawing the rounded shape in OnPaintBackground puts it beneath child controls and leaves
    /// OnPaint and the Paint event free to draw on top.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath p = Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Radius))
        {
            // BackColor fills only the rounded path, so the corners keep the parent colour cleared
            // above.
            using (SolidBrush b = new SolidBrush(BackColor))
                g.FillPath(b, p);
            // Color.Empty turns the border off; an Accent border gets the thicker scaled pen,
            // which FieldBox uses as its focus cue.
            if (BorderColor != Color.Empty)
                using (Pen pen = new Pen(BorderColor, BorderColor == Theme.Accent ? Math.Max(1f, Ui.Scale * 1.5f) : 1f))
                    g.DrawPath(pen, p);
        }
    }
}

// Brand mark: logo (or the TG fallback) + "TESTICLE GAMING".
class Brand : Control
{
    public Brand()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Font = Ui.F(17f, FontStyle.Bold);
        // The header has a fixed default size; the mark below is a square sized by Height.
        Size = Ui.Z(330, 40);
        TabStop = false;
    }

    // The logo scaled once to the control's height, then clipped to a
    // rounded rect at draw time; rebuilt only when the height changes.
    Bitmap logoCache;

    protected override void Dispose(bool disposing)
    {
        if (disposing && logoCache != null) { logoCache.Dispose(); logoCache = null; }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The mark is a d-by-d square at the left edge, with d equal to the control's height.
        float d = Height;
        RectangleF mark = new RectangleF(0, 0, d, d);
        Image logo = Ui.Logo;
        if (logo != null)
        {
            // The cache is rebuilt only when the truncated height no longer matches its width; the
            // bitmap is square, so width alone is enough to compare.
            if (logoCache == null || logoCache.Width != (int)d)
            {
                if (logoCache != null) logoCache.Dispose();
                logoCache = new Bitmap((int)d, (int)d);
                using (Graphics c = Graphics.FromImage(logoCache))
                {
                    c.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    c.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    c.SmoothingMode = SmoothingMode.HighQuality;
                    c.DrawImage(logo, new Rectangle(0, 0, (int)d, (int)d));
                }
            }
            // Clamp stops the texture from tiling into the edges, and because the brush origin is
            // 0,0 the cached bitmap lines up with the rounded clip path.
            using (TextureBrush tb = new TextureBrush(logoCache, WrapMode.Clamp))
            using (GraphicsPath cp = Ui.Round(new RectangleF(0.5f, 0.5f, d - 1f, d - 1f), Ui.S(8)))
                g.FillPath(tb, cp);
        }
        else
        {
            // Without a logo, an accent rounded square with two centred letters stands in for it.
            using (GraphicsPath p = Ui.Round(mark, Ui.S(7)))
                using (SolidBrush b = new SolidBrush(Theme.Accent))
                    g.FillPath(b, p);
            // The font is created on each paint, so it is disposed right after drawing.
            using (Font f = Ui.F(10.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, "TG", f, Rectangle.Round(mark), Theme.OnAccent,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        // Wordmark sits to the right of the mark; the first word is measured
        // so the second can be drawn right after it in its own colour.
        TextFormatFlags ff = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        int x = (int)d + Ui.S(12);
        // The first word is measured with the same NoPadding flags used to draw it, so the second
        // word starts exactly where the first ends; its trailing space supplies the gap.
        Size s1 = TextRenderer.MeasureText(g, "TESTICLE ", Font, new Size(int.MaxValue, Height), ff);
        TextRenderer.DrawText(g, "TESTICLE ", Font, new Rectangle(x, 0, s1.Width, Height), Theme.Text, ff);
        // The second word gets whatever width remains to the right edge.
        TextRenderer.DrawText(g, "GAMING", Font, new Rectangle(x + s1.Width, 0, Width - x - s1.Width, Height), Theme.Accent, ff);
    }
}

// Rounded status pill in the top bar: a coloured dot and the state text.
class StatusPill : Control
{
    /// <summary>
    /// One colour drives the fill, border, halo, dot and text, each blended toward the parent at a
    /// different strength.
    /// </summary>
    Color color = Theme.Amber;

    public StatusPill()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Font = Ui.F(8.75f, FontStyle.Bold);
        Height = Ui.S(30);
        TabStop = false;
    }

    public Color PillColor { get { return color; } }

    public void SetState(string text, Color c)
    {
        color = c;
        // text must not be null, because ToUpperInvariant is called on it directly.
        Text = text.ToUpperInvariant();
        // Width follows the text so longer states are never clipped;
        // re-anchor so the pill's right edge stays put.
        int w = TextRenderer.MeasureText(Text, Font).Width + Ui.S(40);
        // Right is read before Width changes, because setting Width moves Right.
        int right = Right;
        Width = w;
        // The pill is only shifted when it is right-anchored; otherwise its left edge stays put
        // and it grows to the right.
        if ((Anchor & AnchorStyles.Right) != 0) Left = right - w;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Color pb = Parent != null ? Parent.BackColor : Theme.Bg;
        g.Clear(pb);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        // A radius of half the height makes both ends semicircular.
        using (GraphicsPath p = Ui.Round(r, Height / 2f))
        {
            using (SolidBrush b = new SolidBrush(Theme.Blend(color, pb, 0.14))) g.FillPath(b, p);
            using (Pen pen = new Pen(Theme.Blend(color, pb, 0.45))) g.DrawPath(pen, p);
        }
        float s = Ui.S(9);
        float dx = Ui.S(14);
        // Dot with a soft halo.
        using (SolidBrush halo = new SolidBrush(Theme.Blend(color, pb, 0.25)))
            g.FillEllipse(halo, dx - s * 0.5f, (Height - s * 2f) / 2f, s * 2f, s * 2f);
        using (SolidBrush b = new SolidBrush(color))
            g.FillEllipse(b, dx, (Height - s) / 2f, s, s);

        // The text starts after the dot's offset, the dot's width and a Ui.S(8) gap, and runs to
        // the right edge.
        Rectangle tr = new Rectangle((int)(dx + s + Ui.S(8)), 0, Width - (int)(dx + s + Ui.S(8)), Height);
        TextRenderer.DrawText(g, Text, Font, tr, color,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}

// Custom checkbox: a pill switch instead of the stock box.
class Toggle : CheckBox
{
    /// <summary>
    /// Only hover is tracked; there is no pressed look.
    /// </summary>
    bool over;

    public Toggle(string text)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Text = text;
        AutoSize = false;
        Cursor = Cursors.Hand;
        Font = Ui.F(9.75f);
        ForeColor = Theme.Text;
        // AutoSize is off so this size holds: track 34, gap 10, text width, then 6 of slack, all
        // passed through Ui.S. The width is set only here, so later Text changes do not resize it.
        Size = new Size(Ui.S(34) + Ui.S(10) + TextRenderer.MeasureText(text, Font).Width + Ui.S(6), Ui.S(26));
    }

    protected override void OnMouseEnter(EventArgs e) { over = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { over = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// The knob's position and the track colour depend on Checked, so each change repaints.
    /// </summary>
    protected override void OnCheckedChanged(EventArgs e) { Invalidate(); base.OnCheckedChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Color pb = Parent != null ? Parent.BackColor : Theme.Bg;
        g.Clear(pb);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        float tw = Ui.S(34), th = Ui.S(18);
        RectangleF sw = new RectangleF(0.5f, (Height - th) / 2f, tw, th);
        // Checked tracks use Accent (AccentHi when hovered); unchecked tracks use Line (BtnLo when
        // hovered).
        Color track = Checked ? (over ? Theme.AccentHi : Theme.Accent) : (over ? Theme.BtnLo : Theme.Line);
        using (GraphicsPath p = Ui.Round(sw, th / 2f))
            using (SolidBrush b = new SolidBrush(track)) g.FillPath(b, p);

        // The knob diameter is the track height minus 6, with a 3 inset on each side; this centres
        // it vertically and puts it at the right end when checked and the left end otherwise.
        float dot = th - Ui.S(6);
        float dx = Checked ? sw.Right - dot - Ui.S(3) : sw.X + Ui.S(3);
        using (SolidBrush b = new SolidBrush(Checked ? Theme.OnAccent : Theme.Muted))
            g.FillEllipse(b, dx, sw.Y + Ui.S(3), dot, dot);

        if (Focused && ShowFocusCues)
        {
            // The focus outline is one pixel taller than the track on each side, so it sits just
            // outside the track's edges.
            using (Pen p = new Pen(Theme.Accent))
                using (GraphicsPath gp = Ui.Round(new RectangleF(sw.X, sw.Y - 1, tw, th + 2), th / 2f))
                    g.DrawPath(p, gp);
        }

        // The label starts at the track width plus the same 10 gap used in the constructor's size.
        Rectangle tr = new Rectangle((int)tw + Ui.S(10), 0, Width - (int)tw - Ui.S(10), Height);
        // When disabled only the label turns Muted; the switch keeps its colours.
        TextRenderer.DrawText(g, Text, Font, tr, Enabled ? ForeColor : Theme.Muted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}

// ---------------------------------------------------------------------------
// Activity log: structured rows, timestamps and status dots.
//
// ListBox is kept (rather than ListView) for its owner-draw, selection and
// scrolling behaviour; only the rendering and storage are replaced.
// ---------------------------------------------------------------------------

// One activity entry. ToString() gives the "HH:mm:ss  message" shape used
// for copying and the hover tooltip.
class LogEntry
{
    public string Time;
    public string Message;
    /// <summary>
    /// The dot colour is chosen once, when the entry is added, from its message text.
    /// </summary>
    public Color Dot;
    public override string ToString() { return Time + "  " + Message; }
}

class ActivityList : ListBox
{
    /// <summary>
    /// Once the list passes this count, the oldest rows are dropped from the end.
    /// </summary>
    public const int MaxItems = 500;
    /// <summary>
    /// A single ToolTip serves the whole list, and its text is swapped per row; tipIndex is the row
    /// it currently describes, with -1 meaning none.
    /// </summary>
    ToolTip tip = new ToolTip();
    int tipIndex = -1;

    public ActivityList()
    {
        // With OwnerDrawFixed every row is ItemHeight tall and is painted by OnDrawItem.
        DrawMode = DrawMode.OwnerDrawFixed;
        BorderStyle = BorderStyle.None;
        // Without IntegralHeight the list fills its bounds instead of shrinking to a whole number
        // of rows.
        IntegralHeight = false;
        BackColor = Theme.Panel;
        ForeColor = Theme.Text;
        Font = Ui.F(9.25f);
        // Rows are at least Ui.S(26) tall, or the font height plus Ui.S(9) if that is larger.
        ItemHeight = Math.Max(Ui.S(26), Font.Height + Ui.S(9));
        SelectionMode = SelectionMode.One;
        tip.InitialDelay = 400;
        ContextMenu = new ContextMenu();
        ContextMenu.MenuItems.Add("Copy line", delegate {
            // Clipboard failures are swallowed, so a busy clipboard leaves the copy undone with no
            // error shown.
            if (SelectedItem != null) { try { Clipboard.SetText(SelectedItem.ToString()); } catch { } }
        });
        ContextMenu.MenuItems.Add("Copy all", delegate {
            var sb = new StringBuilder();
            // Rows are stored newest first, so walking from the last index down copies them oldest
            // first.
            for (int i = Items.Count - 1; i >= 0; i--) sb.AppendLine(Items[i].ToString());
            if (sb.Length > 0) { try { Clipboard.SetText(sb.ToString()); } catch { } }
        });
    }

    // Newest entries go on top; the list is capped at MaxItems by dropping
    // the oldest from the end, and the view is scrolled back to the top.
    public void Add(string message)
    {
        LogEntry e = new LogEntry();
        // Local time, 24-hour format, with no date.
        e.Time = DateTime.Now.ToString("HH:mm:ss");
        e.Message = message;
        e.Dot = DotFor(message);
        BeginUpdate();
        // The insert and the trim happen between BeginUpdate and EndUpdate, so the list redraws
        // once.
        Items.Insert(0, e);
        while (Items.Count > MaxItems) Items.RemoveAt(Items.Count - 1);
        EndUpdate();
        // The view is scrolled to the top so the newest row is visible.
        TopIndex = 0;
    }

    // Status colour for a row, derived from the message text.
    static Color DotFor(string m)
    {
        // The checks run in order on the lowercased text: accent prefixes first, then red words,
        // then amber prefixes. For example, "Watching folder, error later" stays accent, while
        // "Stopped: file missing" turns red.
        string t = m.ToLowerInvariant();
        if (t.StartsWith("stamped") || t.StartsWith("license activated") || t.StartsWith("watching"))
            return Theme.Accent;
        if (t.StartsWith("failed") || t.Contains("error") || t.Contains("not found") ||
            t.Contains("could not") || t.StartsWith("license problem") || t.Contains("missing") || t.Contains("failed"))
            return Theme.Red;
        if (t.StartsWith("stopped") || t.StartsWith("tip") || t.StartsWith("first run"))
            return Theme.Amber;
        return Theme.Muted;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // OnHandleCreated runs again whenever the handle is recreated, so the scrollbars are
        // styled for each new handle.
        Ui.DarkScrollbars(this);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        Graphics g = e.Graphics;
        Rectangle b = e.Bounds;
        bool sel = (e.State & DrawItemState.Selected) != 0;
        // The background is painted before the index check, so a call with index -1 still paints
        // the themed colour.
        using (SolidBrush bg = new SolidBrush(sel ? Theme.Select : BackColor)) g.FillRectangle(bg, b);
        if (e.Index < 0 || e.Index >= Items.Count) return;
        LogEntry it = Items[e.Index] as LogEntry;
        // An item that is not a LogEntry leaves a blank row.
        if (it == null) return;

        TextFormatFlags f = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        // Left to right: an 8 margin, the time column, a 12 gap, a 7 dot, a 10 gap, then the
        // message, which stops 6 short of the right edge. The separator below a row is skipped for
        // the last row.
        int x = b.X + Ui.S(8);
        // The time column is measured from a fixed sample string, so the dots and messages line up
        // on every row whatever digits the time holds.
        int tw = TextRenderer.MeasureText(g, "00:00:00", Font, new Size(int.MaxValue, b.Height), f).Width;
        TextRenderer.DrawText(g, it.Time, Font, new Rectangle(x, b.Y, tw + 2, b.Height), Theme.Muted, f);
        x += tw + Ui.S(12);
        float ds = Ui.S(7);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (SolidBrush dot = new SolidBrush(it.Dot))
            g.FillEllipse(dot, x, b.Y + (b.Height - ds) / 2f, ds, ds);
        x += (int)ds + Ui.S(10);
        // Red rows draw their message in red blended with the normal text colour; all other rows
        // use Theme.Text.
        TextRenderer.DrawText(g, it.Message, Font,
            new Rectangle(x, b.Y, b.Right - x - Ui.S(6), b.Height),
            it.Dot == Theme.Red ? Theme.Blend(Theme.Red, Theme.Text, 0.6) : Theme.Text,
            f | TextFormatFlags.EndEllipsis);

        // Hairline row separator.
        if (e.Index < Items.Count - 1)
            using (Pen pen = new Pen(Theme.Blend(Theme.Line, BackColor, 0.6)))
                g.DrawLine(pen, b.X + Ui.S(8), b.Bottom - 1, b.Right - Ui.S(8), b.Bottom - 1);
    }

    // Full text on hover, for lines longer than the column.
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // IndexFromPoint returns -1 below the last row, and the tooltip is then set to empty text.
        int i = IndexFromPoint(e.Location);
        // Returning while the pointer stays on the same row avoids resetting the tooltip on every
        // move.
        if (i == tipIndex) return;
        tipIndex = i;
        if (i >= 0 && i < Items.Count) tip.SetToolTip(this, Items[i].ToString());
        else tip.SetToolTip(this, "");
    }
}

// A padded card housing an inner TextBox (used for the licence-key row).
class FieldBox : Card
{
    public readonly TextBox Box;

    public FieldBox(Font font, int padX)
    {
        // The inner TextBox uses the same Field colour as the card, so only the card's outline is
        // visible.
        BackColor = Theme.Field;
        Radius = Ui.S(8);
        Box = new TextBox();
        Box.BorderStyle = BorderStyle.None;
        Box.BackColor = Theme.Field;
        Box.ForeColor = Theme.Text;
        Box.Font = font;
        // padX is stored only as Box.Left, and OnLayout reads it back from there.
        Box.Location = new Point(padX, 0);
        Controls.Add(Box);
        // Focus swaps the border to Accent, which Card draws with the thicker pen.
        Box.Enter += delegate { BorderColor = Theme.Accent; Invalidate(); };
        Box.Leave += delegate { BorderColor = Theme.Line; Invalidate(); };
        // Clicks on the padding around the TextBox give it focus.
        Click += delegate { Box.Focus(); };
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int padX = Box.Left;
        // The box is inset by padX on both sides: a 300-wide card with padX 10 gives a 280-wide
        // box, centred vertically at its own height.
        Box.Width = Width - padX * 2;
        Box.Top = (Height - Box.Height) / 2;
    }
}

// Segmented control: a single rounded track with a filled pill for the
// selected segment. Keyboard-focusable (Tab to it, Left/Right to change) so
// it doesn't break the window's keyboard navigation.
class Segmented : Control
{
    readonly string[] items;
    /// <summary>
    /// sel starts at 0; hover -1 means no segment is under the pointer.
    /// </summary>
    int sel, hover = -1;

    /// <summary>
    /// This event is raised only by Pick, so it fires for clicks and arrow keys but not for the
    /// Selected setter.
    /// </summary>
    public event EventHandler SelectedChanged;

    public Segmented(params string[] items)
    {
        this.items = items;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Font = Ui.F(9.5f, FontStyle.Bold);
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    public int Selected
    {
        get { return sel; }
        // The setter repaints without raising SelectedChanged and does not range-check its value.
        set { if (value != sel) { sel = value; Invalidate(); } }
    }

    int IndexAt(int x)
    {
        // Width is split into equal bands: with Width 300 and 3 items, x = 150 gives 150*3/300 =
        // 1. The clamp maps positions past either edge to the end segments, and Max(1, Width)
        // avoids dividing by zero.
        int i = x * items.Length / Math.Max(1, Width);
        return Math.Max(0, Math.Min(items.Length - 1, i));
    }

    void Pick(int i)
    {
        if (i == sel) return;
        sel = i;
        Invalidate();
        // The handler is copied to a local before the null check and the call.
        var h = SelectedChanged;
        if (h != null) h(this, EventArgs.Empty);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int i = IndexAt(e.X);
        if (i != hover) { hover = i; Invalidate(); }
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseClick(MouseEventArgs e)
    {
        // The click takes focus first, so the arrow keys act on this control afterwards.
        if (e.Button == MouseButtons.Left) { Focus(); Pick(IndexAt(e.X)); }
        base.OnMouseClick(e);
    }

    protected override bool IsInputKey(Keys k)
    {
        // Reporting Left and Right as input keys sends them to OnKeyDown instead of letting the
        // form use them for focus navigation.
        if (k == Keys.Left || k == Keys.Right) return true;
        return base.IsInputKey(k);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Arrow keys stop at the ends and do not wrap around.
        if (e.KeyCode == Keys.Left && sel > 0) Pick(sel - 1);
        else if (e.KeyCode == Keys.Right && sel < items.Length - 1) Pick(sel + 1);
        base.OnKeyDown(e);
    }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Color pb = Parent != null ? Parent.BackColor : Theme.Bg;
        g.Clear(pb);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float radius = Ui.S(8);
        RectangleF tr = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using (GraphicsPath p = Ui.Round(tr, radius))
        {
            using (SolidBrush b = new SolidBrush(Theme.Field)) g.FillPath(b, p);
            using (Pen pen = new Pen(Focused && ShowFocusCues ? Theme.Accent : Theme.BtnLine)) g.DrawPath(pen, p);
        }

        float inset = Ui.S(3);
        // Segments share the inner width: Width 300 with a 3 inset and 3 items gives 294/3 = 98
        // each.
        float sw = (Width - inset * 2f) / items.Length;
        for (int i = 0; i < items.Length; i++)
        {
            RectangleF sr = new RectangleF(inset + i * sw, inset, sw, Height - inset * 2f - 1f);
            bool on = i == sel;
            if (on || i == hover)
            {
                // The selected segment uses Accent (AccentHi when hovered); a hovered unselected
                // segment gets the Btn fill.
                Color fill = on ? (i == hover ? Theme.AccentHi : Theme.Accent) : Theme.Btn;
                // The inner radius is the track radius minus the inset, so the pill's corners
                // follow the track's curve.
                using (GraphicsPath p = Ui.Round(sr, radius - inset))
                    using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, p);
            }
            TextRenderer.DrawText(g, items[i], Font, Rectangle.Round(sr),
                on ? Theme.OnAccent : (i == hover ? Theme.Text : Theme.Muted),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
    }
}
