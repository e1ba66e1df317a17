/*
 * A flat, rounded button for the sidebar, toolbar and search field: an icon-font glyph with an
 * optional label beside it. It paints itself so that Active (the lit sidebar link) and Primary
 * (the account tile) look the same on every system.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ACGLight;

internal sealed class Tile : Control
{
    readonly float ratio;
    bool active, primary, hover;
    /// <summary>
    /// The sidebar path the tile opens, compared with the loaded page to light it.
    /// </summary>
    public string Route { get; set; } = "";
    public string Glyph { get; set; }
    public bool Active { get => active; set { active = value; Invalidate(); } }
    public bool Primary { get => primary; set { primary = value; Invalidate(); } }

    public Tile(float ratio, string glyph, string text)
    {
        this.ratio = ratio;
        Glyph = glyph;
        Text = text;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    public static void Fill(Graphics g, Rectangle r, int radius, Color color)
    {
        if (r.Width <= 0 || r.Height <= 0) return;
        int d = Math.Max(1, Math.Min(radius * 2, Math.Min(r.Width, r.Height)));
        using var path = new GraphicsPath();
        path.AddArc(r.X, r.Y, d, d, 180, 90);
        path.AddArc(r.Right - d - 1, r.Y, d, d, 270, 90);
        path.AddArc(r.Right - d - 1, r.Bottom - d - 1, d, d, 0, 90);
        path.AddArc(r.X, r.Bottom - d - 1, d, d, 90, 90);
        path.CloseFigure();
        using var brush = new SolidBrush(color);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.FillPath(brush, path);
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? BackColor);
        Color accent = Color.FromArgb(37, 99, 235);
        Color back = primary ? (Enabled ? accent : Color.FromArgb(160, 180, 215))
            : active ? Color.FromArgb(232, 240, 254)
            : hover && Enabled ? Color.FromArgb(241, 245, 251) : Color.Empty;
        if (!back.IsEmpty) Fill(g, ClientRectangle, (int)Math.Round(10 * ratio), back);
        Color ink = primary ? Color.White : !Enabled ? Color.FromArgb(170, 180, 195) : active ? accent : Color.FromArgb(45, 62, 90);
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        // A tile without text centres its glyph; with text, the glyph leads and the label follows.
        int glyphW = Text == "" || Glyph == "" ? Width : (int)Math.Round(36 * ratio);
        if (Glyph != "")
        {
            using var icon = new Font("Segoe MDL2 Assets", 15 * ratio, GraphicsUnit.Pixel);
            TextRenderer.DrawText(g, Glyph, icon, new Rectangle(Text == "" ? 0 : (int)Math.Round(6 * ratio), 0, glyphW, Height), ink, flags | TextFormatFlags.HorizontalCenter);
        }
        if (Text != "")
        {
            int x = Glyph == "" ? 0 : glyphW + (int)Math.Round(6 * ratio);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Width - x, Height), ink, flags | (Glyph == "" ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left));
        }
    }
}
