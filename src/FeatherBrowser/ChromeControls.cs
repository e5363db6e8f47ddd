/*
 * Owner-drawn browser chrome: a tab strip that also carries the window's caption buttons and lets
 * the window be dragged, icon buttons with a count badge, a pill-shaped address box, and
 * auto-sized pill buttons for the shield and memory readouts. None of these controls keep browser
 * state of their own. The owner pushes state in through SetTheme, SyncTabs, SetState or SetLabel,
 * and acts on the events they raise, such as TabMoved or NavigateSubmitted. TabStrip recomputes
 * every hit rectangle from the current item list and Width on each call, so painting and mouse
 * handling always agree on geometry. Each control paints with a default palette until SetTheme is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FeatherBrowser
{
    /// <summary>
    /// Plain data for drawing one tab; the strip reads every property except Tag, which it never
    /// touches.
    /// </summary>
    public sealed class TabVisualItem
    {
        public string Title { get; set; }
        public string Url { get; set; }
        public Image Favicon { get; set; }
        public bool Pinned { get; set; }
        public bool IsSuspended { get; set; }
        public bool IsMuted { get; set; }
        public bool IsLoading { get; set; }
        public object Tag { get; set; }
    }

    public sealed class TabStrip : Control
    {
        /// <summary>
        /// The three caption buttons sit flush with the right edge, each this many pixels wide.
        /// </summary>
        private const int CaptionButtonWidth = 46;
        /// <summary>
        /// Vertical offset of every tab; drag hit testing also probes at TabTop + 10 so that only
        /// the pointer's X decides the drop target.
        /// </summary>
        private const int TabTop = 6;
        /// <summary>
        /// Pinned tabs have this fixed width and show only their icon.
        /// </summary>
        private const int PinnedWidth = 44;

        private ThemePalette _theme = ThemePalette.Create(true, false);
        private List<TabVisualItem> _items = new List<TabVisualItem>();
        /// <summary>
        /// -1 means no tab is drawn as active.
        /// </summary>
        private int _activeIndex = -1;
        /// <summary>
        /// (-1, -1) lies outside every hit rectangle, so nothing is drawn hovered.
        /// </summary>
        private Point _hover = new Point(-1, -1);
        /// <summary>
        /// Index of the tab under a left press, or -1; it follows the tab as TabMoved reorders it.
        /// </summary>
        private int _dragIndex = -1;
        /// <summary>
        /// Press position used for the 5 px threshold before a press becomes a drag.
        /// </summary>
        private Point _pressPoint;
        private bool _dragging;
        /// <summary>
        /// Screen cursor position and form location captured when a window drag starts.
        /// </summary>
        private Point _moveOrigin;
        private Point _formOrigin;
        private bool _movingWindow;

        /// <summary>
        /// All indices in these events refer to the list last given to SyncTabs.
        /// </summary>
        public event Action<int> TabSelected;
        public event Action<int> TabCloseRequested;
        public event Action NewTabRequested;
        public event Action<int, int> TabMoved;
        public event Action<int, Point> TabContextMenuRequested;
        public event Action MinimizeClicked;
        public event Action MaximizeRestoreClicked;
        public event Action CloseClicked;

        /// <summary>
        /// Set by the owner; it picks the Restore or Maximize glyph and turns off dragging the
        /// window from the strip.
        /// </summary>
        public bool IsMaximized { get; set; }

        public TabStrip()
        {
            // Owner-drawn and double-buffered, and repainted on resize because tab widths and
            // caption positions depend on Width.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            Height = 40;
            Font = new Font("Segoe UI", 9f);
        }

        public void SetTheme(ThemePalette theme)
        {
            _theme = theme;
            BackColor = theme.StripBg;
            Invalidate();
        }

        /// <summary>
        /// Keeps the caller's list itself rather than a copy, so later edits to it appear on the
        /// next repaint; activeIndex may be -1.
        /// </summary>
        public void SyncTabs(List<TabVisualItem> items, int activeIndex)
        {
            _items = items;
            _activeIndex = activeIndex;
            Invalidate();
        }

        /// <summary>
        /// Slots 0, 1 and 2 run left to right; with Width 1000 they start at x 862, 908 and 954,
        /// and each is 32 px tall.
        /// </summary>
        private Rectangle CaptionRect(int slot) => new Rectangle(Width - CaptionButtonWidth * (3 - slot), 0, CaptionButtonWidth, 32);

        /// <summary>
        /// Normal tabs share the room left after the caption buttons, the 8 px left margin, 56 px
        /// for the new-tab button and the pinned tabs, clamped to 60..220 px. With Width 1000, 1
        /// pinned and 3 normal tabs, room = 1000 - 138 - 56 - 8 - 44 = 754, and 754 / 3 = 251
        /// clamps to 220. With 10 normal tabs and none pinned, room = 798, giving 79 px each. The x
        /// position is the sum of the widths of all earlier tabs, and each tab runs down to the
        /// bottom of the control.
        /// </summary>
        private Rectangle TabRect(int index)
        {
            int pinned = 0;
            foreach (var item in _items) if (item.Pinned) pinned++;
            int normal = _items.Count - pinned;
            int room = Width - CaptionButtonWidth * 3 - 56 - 8 - pinned * PinnedWidth;
            int width = normal == 0 ? 0 : Math.Max(60, Math.Min(220, room / normal));
            int x = 8;
            for (int i = 0; i < index; i++) x += _items[i].Pinned ? PinnedWidth : width;
            return new Rectangle(x, TabTop, _items[index].Pinned ? PinnedWidth : width, Height - TabTop);
        }

        /// <summary>
        /// A 28 px square placed 4 px after the last tab, or at x 12 when there are no tabs.
        /// </summary>
        private Rectangle NewTabRect()
        {
            int x = _items.Count == 0 ? 8 : TabRect(_items.Count - 1).Right;
            return new Rectangle(x + 4, TabTop + 4, 28, 28);
        }

        /// <summary>
        /// An 18 px square inset 26 px from the tab's right edge and 8 px from its top.
        /// </summary>
        private static Rectangle CloseRect(Rectangle tab) => new Rectangle(tab.Right - 26, tab.Top + 8, 18, 18);

        /// <summary>
        /// Returns the first tab containing the point, or -1 over the new-tab button, the caption
        /// area or empty space.
        /// </summary>
        private int TabAt(Point p)
        {
            for (int i = 0; i < _items.Count; i++)
                if (TabRect(i).Contains(p)) return i;
            return -1;
        }

        /// <summary>
        /// Paint order is background, then each tab with its separator, icon, title and close
        /// glyph, then the new-tab button, then the caption buttons.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(_theme.StripBg);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            for (int i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                var r = TabRect(i);
                bool active = i == _activeIndex;
                // The fill is 8 px taller than the tab, so its lower rounded corners fall below
                // the control and are clipped, leaving square bottom corners that merge with the
                // toolbar below.
                if (active || r.Contains(_hover))
                {
                    using (var path = VectorIcons.RoundedRect(new RectangleF(r.X, r.Y, r.Width, r.Height + 8), 8))
                    using (var fill = new SolidBrush(active ? _theme.ToolbarBg : _theme.HoverFill))
                        g.FillPath(fill, path);
                }
                else if (i + 1 != _activeIndex && i < _items.Count - 1)
                {
                    using (var sep = new Pen(_theme.Border))
                        g.DrawLine(sep, r.Right, r.Top + 9, r.Right, r.Bottom - 9);
                }

                // Suspended tabs always use muted text; other tabs use full text color only when
                // active.
                var textColor = item.IsSuspended ? _theme.MutedText : (active ? _theme.Text : _theme.MutedText);
                // The 16 px icon is centred in a pinned tab and sits 12 px from the left edge of a
                // normal tab.
                var icon = new Rectangle(item.Pinned ? r.X + (r.Width - 16) / 2 : r.X + 12, r.Y + 9, 16, 16);
                // While a tab is loading, a fixed 270-degree accent arc replaces its favicon.
                if (item.IsLoading)
                {
                    using (var arc = new Pen(_theme.Accent, 2f))
                        g.DrawArc(arc, icon.X + 1, icon.Y + 1, 14, 14, -90, 270);
                }
                else if (item.Favicon != null)
                {
                    g.DrawImage(item.Favicon, icon);
                }
                else
                {
                    // A tab without a favicon shows a globe, faded to alpha 120 when the tab is
                    // suspended.
                    VectorIcons.Draw(g, VectorIconKind.Globe, icon, item.IsSuspended ? Color.FromArgb(120, textColor) : textColor);
                }
                // The muted marker is a short diagonal stroke just past the icon's lower-right
                // corner.
                if (item.IsMuted)
                {
                    using (var mute = new Pen(_theme.MutedText, 1.6f))
                        g.DrawLine(mute, icon.Right - 2, icon.Bottom - 8, icon.Right + 4, icon.Bottom - 2);
                }
                // Pinned tabs get no title or close glyph, and OnMouseDown also never closes them.
                if (item.Pinned) continue;

                var close = CloseRect(r);
                // The title fills the space between the icon and the close glyph; text that does
                // not fit ends in an ellipsis.
                var titleRect = new Rectangle(icon.Right + 8, r.Y, close.Left - icon.Right - 10, 34);
                // Falls back to the URL and then to "New Tab"; NoPrefix keeps an ampersand in a
                // title from becoming an underline.
                TextRenderer.DrawText(g, item.Title ?? item.Url ?? "New Tab", Font, titleRect, textColor,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                if (close.Contains(_hover))
                {
                    using (var hoverPath = VectorIcons.RoundedRect(close, 4))
                    using (var fill = new SolidBrush(_theme.Border))
                        g.FillPath(fill, hoverPath);
                }
                VectorIcons.Draw(g, VectorIconKind.Close, Rectangle.Inflate(close, -2, -2), textColor);
            }

            var plus = NewTabRect();
            if (plus.Contains(_hover))
            {
                using (var path = VectorIcons.RoundedRect(plus, 6))
                using (var fill = new SolidBrush(_theme.HoverFill))
                    g.FillPath(fill, path);
            }
            VectorIcons.Draw(g, VectorIconKind.Plus, Rectangle.Inflate(plus, -5, -5), _theme.Text);

            // The glyph order matches the caption slots; only the close slot gets a red hover fill
            // with a white glyph.
            var kinds = new[] { VectorIconKind.Minimize, IsMaximized ? VectorIconKind.Restore : VectorIconKind.Maximize, VectorIconKind.Close };
            for (int slot = 0; slot < 3; slot++)
            {
                var r = CaptionRect(slot);
                bool hot = r.Contains(_hover);
                if (hot)
                {
                    using (var fill = new SolidBrush(slot == 2 ? Color.FromArgb(196, 43, 28) : _theme.HoverFill))
                        g.FillRectangle(fill, r);
                }
                VectorIcons.Draw(g, kinds[slot], new Rectangle(r.X + 16, r.Y + 9, 14, 14), hot && slot == 2 ? Color.White : _theme.Text);
            }
        }

        /// <summary>
        /// A right click raises the context menu only over a tab, in screen coordinates. A left
        /// click on an unpinned tab's close glyph closes it at once. Elsewhere on a tab, the press
        /// selects the tab immediately and arms a possible drag. On empty strip space left of the
        /// caption buttons, outside the new-tab button, it starts a window drag unless the window
        /// is maximized or the strip is not on a form.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int index = TabAt(e.Location);
            if (e.Button == MouseButtons.Right)
            {
                if (index >= 0) TabContextMenuRequested?.Invoke(index, PointToScreen(e.Location));
                return;
            }
            if (e.Button != MouseButtons.Left) return;

            if (index >= 0)
            {
                if (!_items[index].Pinned && CloseRect(TabRect(index)).Contains(e.Location))
                {
                    TabCloseRequested?.Invoke(index);
                    return;
                }
                _dragIndex = index;
                _pressPoint = e.Location;
                _dragging = false;
                TabSelected?.Invoke(index);
            }
            else if (!NewTabRect().Contains(e.Location) && e.X < CaptionRect(0).Left && !IsMaximized && FindForm() != null)
            {
                _movingWindow = true;
                _moveOrigin = Cursor.Position;
                _formOrigin = FindForm().Location;
            }
        }

        /// <summary>
        /// Every move updates the hover point and repaints. A window drag offsets the form by the
        /// screen-cursor delta since the press. Screen coordinates are needed because the control
        /// moves along with the form.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            _hover = e.Location;
            if (_movingWindow)
            {
                var now = Cursor.Position;
                FindForm().Location = new Point(_formOrigin.X + now.X - _moveOrigin.X, _formOrigin.Y + now.Y - _moveOrigin.Y);
            }
            else if (_dragIndex >= 0 && e.Button == MouseButtons.Left)
            {
                // Once the pointer has moved more than 5 px horizontally from the press, the drag
                // stays active until release.
                if (Math.Abs(e.X - _pressPoint.X) > 5) _dragging = true;
                int target = TabAt(new Point(e.X, TabTop + 10));
                // The owner is expected to reorder and call SyncTabs; the strip then follows the
                // same tab at its new index. For example, dragging tab 2 over tab 4 raises
                // TabMoved(2, 4) and tracks index 4 afterwards.
                if (_dragging && target >= 0 && target != _dragIndex)
                {
                    TabMoved?.Invoke(_dragIndex, target);
                    _dragIndex = target;
                }
            }
            Invalidate();
        }

        /// <summary>
        /// The release position decides the new-tab and caption actions, not the press position. A
        /// release that ends a tab press or a window drag triggers nothing. This works because
        /// presses on the new-tab button and caption buttons set neither state.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            bool wasTabPress = _dragIndex >= 0 || _movingWindow;
            _dragIndex = -1;
            _dragging = false;
            _movingWindow = false;
            if (e.Button != MouseButtons.Left || wasTabPress) return;

            if (NewTabRect().Contains(e.Location)) NewTabRequested?.Invoke();
            else if (CaptionRect(0).Contains(e.Location)) MinimizeClicked?.Invoke();
            else if (CaptionRect(1).Contains(e.Location)) MaximizeRestoreClicked?.Invoke();
            else if (CaptionRect(2).Contains(e.Location)) CloseClicked?.Invoke();
        }

        /// <summary>
        /// Clearing the hover point removes hover highlights once the pointer leaves.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = new Point(-1, -1);
            Invalidate();
        }
    }

    /// <summary>
    /// Base for toolbar buttons: it tracks hover to repaint the highlight and lets subclasses paint
    /// from the protected Theme.
    /// </summary>
    public abstract class ThemedButton : Control
    {
        protected ThemePalette Theme = ThemePalette.Create(true, false);
        protected bool Hover;

        protected ThemedButton()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
        }

        public void SetTheme(ThemePalette theme)
        {
            Theme = theme;
            BackColor = theme.ToolbarBg;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            Hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Hover = false;
            Invalidate();
        }
    }

    public sealed class VectorIconButton : ThemedButton
    {
        /// <summary>
        /// The glyph drawn centred at 18 px.
        /// </summary>
        private VectorIconKind _iconKind;
        private int _badgeCount;

        public VectorIconButton(VectorIconKind kind)
        {
            _iconKind = kind;
            // EnabledVisual changes only the look and the hover highlight; Enabled is untouched,
            // so Click still fires.
            EnabledVisual = true;
            Size = new Size(30, 30);
        }

        public bool EnabledVisual { get; set; }

        public VectorIconKind IconKind
        {
            get { return _iconKind; }
            set { _iconKind = value; Invalidate(); }
        }

        public int BadgeCount
        {
            get { return _badgeCount; }
            set { _badgeCount = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.ToolbarBg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (Hover && EnabledVisual)
            {
                using (var path = VectorIcons.RoundedRect(new RectangleF(0, 0, Width - 1, Height - 1), 6))
                using (var fill = new SolidBrush(Theme.HoverFill))
                    g.FillPath(fill, path);
            }
            var color = EnabledVisual ? Theme.Text : Color.FromArgb(110, Theme.MutedText);
            // The 18 px glyph is centred; on the default 30 px button it sits at 6, 6.
            VectorIcons.Draw(g, _iconKind, new RectangleF(Width / 2f - 9, Height / 2f - 9, 18, 18), color);

            // Counts of 0 or less hide the badge, and counts above 9 show "9+" in a 14 px accent
            // circle at the top-right corner.
            if (_badgeCount > 0)
            {
                var text = _badgeCount > 9 ? "9+" : _badgeCount.ToString();
                var badge = new Rectangle(Width - 15, 1, 14, 14);
                using (var fill = new SolidBrush(Theme.Accent))
                    g.FillEllipse(fill, badge);
                // The badge text color depends only on whether the theme is dark.
                using (var font = new Font("Segoe UI", 6.75f, FontStyle.Bold))
                    TextRenderer.DrawText(g, text, font, badge, Theme.IsDark ? Color.FromArgb(20, 22, 26) : Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }

    /// <summary>
    /// A borderless TextBox inside a painted rounded pill, with a lock or globe glyph on the left
    /// and a bookmark star on the right.
    /// </summary>
    public sealed class PillOmnibox : Control
    {
        private readonly TextBox _input;
        private ThemePalette _theme = ThemePalette.Create(true, false);
        /// <summary>
        /// The last URL pushed by SetState; Escape restores it, and it picks the lock or globe
        /// glyph.
        /// </summary>
        private string _url = "";
        private bool _bookmarked;

        public event Action<string> NavigateSubmitted;
        public event Action BookmarkToggleRequested;

        public PillOmnibox()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            _input = new TextBox { BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 9.75f) };
            // Enter suppresses the key sound, clears Modified so the next SetState may replace the
            // text, and submits the raw text. Escape restores the committed URL and selects it.
            _input.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    _input.Modified = false;
                    NavigateSubmitted?.Invoke(_input.Text);
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    _input.Text = _url;
                    _input.SelectAll();
                }
            };
            // Focus changes repaint the border, which turns accent-colored while the text box is
            // focused.
            _input.GotFocus += (s, e) => Invalidate();
            _input.LostFocus += (s, e) => Invalidate();
            Controls.Add(_input);
        }

        /// <summary>
        /// A 22 px square, vertically centred, 8 px from the right edge.
        /// </summary>
        private Rectangle StarRect => new Rectangle(Width - 30, (Height - 22) / 2, 22, 22);

        public void SetTheme(ThemePalette theme)
        {
            _theme = theme;
            BackColor = theme.ToolbarBg;
            _input.BackColor = theme.OmniboxBg;
            _input.ForeColor = theme.Text;
            Invalidate();
        }

        /// <summary>
        /// A null URL becomes "". While the user is editing (focused and modified), the typed text
        /// is kept, so page updates do not overwrite it.
        /// </summary>
        public void SetState(string url, bool bookmarked)
        {
            _url = url ?? "";
            _bookmarked = bookmarked;
            if (!(_input.Focused && _input.Modified)) _input.Text = _url;
            Invalidate();
        }

        public void FocusAndSelectAll()
        {
            _input.Focus();
            _input.SelectAll();
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // The text box starts at x 34, clear of the left glyph, and ends 36 px from the right,
            // clear of the star; it is at least 10 px wide and vertically centred, nudged down 1
            // px.
            _input.SetBounds(34, (Height - _input.PreferredHeight) / 2 + 1, Math.Max(10, Width - 34 - 36), _input.PreferredHeight);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(_theme.ToolbarBg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A radius of half the height gives fully round ends; the 0.5 px offset keeps the 1 px
            // border crisp.
            using (var path = VectorIcons.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), (Height - 2) / 2f))
            using (var fill = new SolidBrush(_theme.OmniboxBg))
            using (var border = new Pen(_input.Focused ? _theme.Accent : _theme.Border, 1f))
            {
                g.FillPath(fill, path);
                g.DrawPath(border, path);
            }
            bool secure = _url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            VectorIcons.Draw(g, secure ? VectorIconKind.Lock : VectorIconKind.Globe, new RectangleF(12, Height / 2f - 8, 16, 16), _theme.MutedText);
            VectorIcons.Draw(g, _bookmarked ? VectorIconKind.StarFilled : VectorIconKind.StarOutline, Rectangle.Inflate(StarRect, -2, -2),
                _bookmarked ? _theme.Accent : _theme.MutedText);
        }

        /// <summary>
        /// Only clicks on the painted pill outside the text box arrive here: the star requests a
        /// bookmark toggle, and anywhere else focuses the text box.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (StarRect.Contains(e.Location)) BookmarkToggleRequested?.Invoke();
            else _input.Focus();
        }
    }

    /// <summary>
    /// Pill-shaped toolbar buttons whose width follows their label, with IconWidth pixels reserved
    /// on the left for a glyph painted by the subclass.
    /// </summary>
    public abstract class PillButton : ThemedButton
    {
        protected PillButton()
        {
            Font = new Font("Segoe UI", 8.25f);
            Height = 26;
        }

        protected abstract int IconWidth { get; }

        /// <summary>
        /// Setting Text directly would not resize the button. Width is IconWidth + text width + 14,
        /// so the shield's "0" gives 24 + measured width + 14.
        /// </summary>
        protected void UpdateLabel(string label)
        {
            Text = label ?? "";
            Width = IconWidth + TextRenderer.MeasureText(Text, Font).Width + 14;
            Invalidate();
        }


        protected abstract void PaintIcon(Graphics g);

        protected virtual Color LabelColor => Theme.Text;

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.ToolbarBg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = VectorIcons.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), (Height - 2) / 2f))
            using (var fill = new SolidBrush(Hover ? Theme.HoverFill : Theme.OmniboxBg))
            using (var border = new Pen(Theme.Border))
            {
                g.FillPath(fill, path);
                g.DrawPath(border, path);
            }
            PaintIcon(g);
            // The label starts 6 px after the icon area and is never ellipsized.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(IconWidth + 6, 0, Width - IconWidth - 8, Height), LabelColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPrefix);
        }
    }

    public sealed class ShieldPillButton : PillButton
    {
        /// <summary>
        /// Drives both the label text and the muted coloring.
        /// </summary>
        private bool _enabled = true;

        public ShieldPillButton()
        {
            // Overrides the 26 px pill height set by PillButton.
            Height = 28;
            UpdateLabel("0");
        }

        protected override int IconWidth => 24;

        /// <summary>
        /// When off, the label shows "Off" instead of the blocked count.
        /// </summary>
        public void SetState(bool enabled, int blocked)
        {
            _enabled = enabled;
            UpdateLabel(enabled ? blocked.ToString() : "Off");
        }

        protected override Color LabelColor => _enabled ? Theme.Text : Theme.MutedText;

        protected override void PaintIcon(Graphics g)
        {
            VectorIcons.Draw(g, VectorIconKind.Shield, new RectangleF(8, Height / 2f - 8, 16, 16), _enabled ? Theme.Accent : Theme.MutedText);
        }
    }

    /// <summary>
    /// A text-only pill: the 8 px IconWidth is just left padding, and PaintIcon draws nothing.
    /// </summary>
    public sealed class MemoryPillButton : PillButton
    {
        public MemoryPillButton()
        {
            // Placeholder label shown until the first SetLabel.
            UpdateLabel("— MB");
        }

        protected override int IconWidth => 8;

        public void SetLabel(string label) => UpdateLabel(label);

        protected override void PaintIcon(Graphics g)
        {
        }
    }
}
