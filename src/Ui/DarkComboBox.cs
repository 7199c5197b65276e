/*
 * Draws a Windows Forms combo box in the launcher's dark theme. UserPaint makes OnPaint draw the
 * closed box itself: a rounded gradient field, the selected text and a chevron, with a gold border
 * and a brighter chevron while the control is hovered, focused or open. OwnerDrawFixed sends each
 * dropdown row to OnDrawItem, which tints the selected row. The short overrides at the end repaint
 * on every change of selection, focus, hover or dropdown state, because the painted look depends
 * on those.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PrilaLio.Launcher.Ui
{
    // Dropdown desenhado à mão no tema escuro: borda fina, realce dourado, seleção azul.
    internal sealed class DarkComboBox : ComboBox
    {
        public DarkComboBox()
        {
            // DropDownList removes the editable text box, so the whole closed control is the
            // painted surface.
            DropDownStyle = ComboBoxStyle.DropDownList;
            DrawMode = DrawMode.OwnerDrawFixed;
            FlatStyle = FlatStyle.Flat;
            ItemHeight = 20;
            IntegralHeight = false;
            MaxDropDownItems = 9;
            BackColor = Theme.Field;
            ForeColor = Theme.Text;
            Font = Theme.Normal;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Set only by mouse enter and leave; it is one of the three conditions that turn the
        /// border gold.
        /// </summary>
        private bool _hover;

        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                Graphics g = e.Graphics;
                g.Clear(Theme.Panel);
                Theme.Smooth(g);
                var full = new Rectangle(0, 0, Width, Height);
                bool act = _hover || Focused || DroppedDown;
                using (GraphicsPath p = Theme.Round(Theme.Inset(full, 0.5f), 4f))
                {
                    using (var fill = new LinearGradientBrush(full, Theme.Mix(Theme.Field, Color.White, 0.04f),
                                                              Theme.Field, 90f))
                        g.FillPath(fill, p);
                    using (var edge = new Pen(act ? Theme.Gold : Theme.FieldBorder, 1f)) g.DrawPath(edge, p);
                }
                // With no selection the box shows no text. The text area starts 10px in and ends
                // 40px short of the right edge, which leaves room for the chevron centred 16px
                // from that edge.
                string txt = SelectedIndex >= 0 ? GetItemText(SelectedItem) : "";
                Theme.Boxed(g, txt, Font, Theme.Text,
                    new RectangleF(10f, 0, Width - 40, Height), StringAlignment.Near,
                    StringTrimming.EllipsisCharacter);
                // chevron dourado
                float cx = Width - 16f, cy = Height / 2f + 1;
                // For a control 24px high, cy is 13, so the points fall at heights 10.5, 14.5 and
                // 10.5, forming a downward V 8px wide.
                using (var chev = new Pen(act ? Theme.GoldLight : Theme.Gold, 1.6f))
                {
                    chev.StartCap = LineCap.Round; chev.EndCap = LineCap.Round; chev.LineJoin = LineJoin.Round;
                    g.DrawLines(chev, new[] { new PointF(cx - 4, cy - 2.5f), new PointF(cx, cy + 1.5f),
                                              new PointF(cx + 4, cy - 2.5f) });
                }
            }
            catch (Exception) { }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // A negative index means there is no item to draw.
            if (e.Index < 0) return;
            try
            {
                bool sel = (e.State & DrawItemState.Selected) != 0;
                // The selected row blends 35% toward blue and gets white text; other rows keep the
                // field colour.
                Color bg = sel ? Theme.Mix(Theme.Field, Theme.Blue, 0.35f) : Theme.Field;
                using (var b = new SolidBrush(bg)) e.Graphics.FillRectangle(b, e.Bounds);
                TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font,
                    new Rectangle(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height),
                    sel ? Color.White : Theme.Text, bg,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Each of these events changes what OnPaint shows, so the control is invalidated before
        /// the base handler runs.
        /// </summary>
        protected override void OnSelectedIndexChanged(EventArgs e) { Invalidate(); base.OnSelectedIndexChanged(e); }
        protected override void OnDropDownClosed(EventArgs e) { Invalidate(); base.OnDropDownClosed(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    }
}
