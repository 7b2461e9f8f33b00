/*
 * Renders square thumbnails and provides a container that scrolls a flowing list of tiles by
 * moving an inner panel instead of using AutoScroll. ThumbnailScrollPanel hosts ItemsPanel and a
 * VerticalScrollBar, and the bar owns the scroll offset. Resizes and item layout run UpdateLayout,
 * which measures the content, tells the bar its range and viewport, and re-clamps the offset.
 * Wheel, keyboard and thumb drags all go through SetOffset, which clamps and raises the scrolled
 * event; OnScrolled then sets ItemsPanel.Top to minus the offset. A tile that gains focus is
 * scrolled into view.
 */
namespace App.Automation
{
  using System;
  using System.Drawing;
  using System.Drawing.Drawing2D;
  using System.Windows.Forms;
  using App.Strings;

  public static class ThumbnailHelper
  {
    /// <summary>
    /// Crops a square starting at 53% of the width and 1% of the height, with a side no larger than
    /// 71% of the height or the space left, then scales it to size by size. For a 1000x800 source:
    /// left=530, top=8, side=min(568, 470, 792)=470. A null source yields a bitmap filled only with
    /// the background. The caller owns the returned bitmap.
    /// </summary>
    public static Bitmap CreateThumbnail(Image source, int size)
    {
      Bitmap bitmap = new Bitmap(size, size);
      using (Graphics graphics = Graphics.FromImage(bitmap))
      {
        graphics.Clear(Theme.Background);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        if (source != null)
        {
          float left = source.Width * 0.53f;
          float top = source.Height * 0.01f;
          float side = Math.Min(source.Height * 0.71f, Math.Min(source.Width - left, source.Height - top));
          graphics.DrawImage(source, new Rectangle(0, 0, size, size), new RectangleF(left, top, side, side), GraphicsUnit.Pixel);
        }
      }
      return bitmap;
    }
  }

  public sealed class ThumbnailScrollPanel : Panel
  {
    public readonly FlowLayoutPanel ItemsPanel;
    private readonly VerticalScrollBar scrollBar;
    /// <summary>
    /// Re-entrancy guard, because setting ItemsPanel.Height or Top inside UpdateLayout can raise
    /// ItemsPanel.Layout, which calls UpdateLayout again.
    /// </summary>
    private bool isUpdatingLayout;
    private int contentHeight;

    public ThumbnailScrollPanel()
    {
      DoubleBuffered = true;
      BackColor = Color.Transparent;
      ItemsPanel = new FlowLayoutPanel{BackColor = Color.Transparent, WrapContents = true, Padding = new Padding(0, 8, 0, 0), AutoScroll = false};
      scrollBar = new VerticalScrollBar();
      Controls.Add(ItemsPanel);
      Controls.Add(scrollBar);
      ItemsPanel.Layout += OnItemsLayout;
      scrollBar.AddScrolled(OnScrolled);
      ItemsPanel.MouseWheel += OnItemMouseWheel;
      scrollBar.MouseWheel += OnItemMouseWheel;
    }

    protected override void OnResize(EventArgs e)
    {
      base.OnResize(e);
      // Guards against a resize that arrives before the constructor has assigned ItemsPanel.
      if (ItemsPanel == null)
      {
        return;
      }
      // 16 px are kept free on the right so the 10 px wide bar, placed 12 px from the right edge
      // and inset 8 px top and bottom, does not cover the tiles.
      ItemsPanel.Width = Math.Max(1, ClientSize.Width - 16);
      scrollBar.Bounds = new Rectangle(Math.Max(0, Width - 12), 8, 10, Math.Max(1, Height - 16));
      UpdateLayout();
    }

    private void UpdateLayout()
    {
      if (isUpdatingLayout || ItemsPanel == null)
      {
        return;
      }
      isUpdatingLayout = true;
      try
      {
        // Content height is the lowest child bottom plus its margin, or the top padding when there
        // are no children, plus 4 px.
        int bottom = ItemsPanel.Padding.Top;
        foreach (Control control in ItemsPanel.Controls)
        {
          bottom = Math.Max(bottom, control.Bottom + control.Margin.Bottom);
        }
        contentHeight = bottom + 4;
        // The inner panel is kept at least as tall as the viewport.
        ItemsPanel.Height = Math.Max(ClientSize.Height, contentHeight);
        scrollBar.MaxOffset = Math.Max(0, contentHeight - ClientSize.Height);
        scrollBar.ViewportHeight = ClientSize.Height;
        scrollBar.Visible = scrollBar.MaxOffset > 0;
        // Pulls the offset back when MaxOffset has shrunk. Top is set on the next line as well,
        // because SetOffset raises no event when the offset is unchanged.
        scrollBar.SetOffset(Math.Min(scrollBar.GetOffset(), scrollBar.MaxOffset));
        ItemsPanel.Top = -scrollBar.GetOffset();
        scrollBar.BringToFront();
        scrollBar.Invalidate();
      }
      finally
      {
        isUpdatingLayout = false;
      }
    }

    private void OnItemMouseWheel(object sender, MouseEventArgs e)
    {
      // This handler is shared by the panel, the bar and every tile, so a wheel event already
      // marked handled is skipped to avoid scrolling twice.
      HandledMouseEventArgs handled = e as HandledMouseEventArgs;
      if (handled != null && handled.Handled)
      {
        return;
      }
      // Each 120-unit wheel notch moves 72 px, so Delta=240 lowers the offset by 144. Integer
      // division turns a Delta under 120 into no movement.
      scrollBar.SetOffset(scrollBar.GetOffset() - (e.Delta / 120) * 72);
      if (handled != null)
      {
        handled.Handled = true;
      }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
      OnItemMouseWheel(this, e);
      base.OnMouseWheel(e);
    }

    public void AddItem(RegionTile tile)
    {
      // The handler object captures the tile and this panel, so focusing the tile scrolls it into
      // view.
      ItemFocusHandler handler = new ItemFocusHandler();
      handler.item = tile;
      handler.owner = this;
      tile.MouseWheel += OnItemMouseWheel;
      tile.GotFocus += handler.OnGotFocus;
      ItemsPanel.Controls.Add(tile);
    }

    /// <summary>
    /// control.Top and Bottom are in ItemsPanel coordinates, which match offset coordinates. A
    /// control above the view is aligned to the top, one below to the bottom, and a fully visible
    /// one leaves the offset as it is.
    /// </summary>
    public void ScrollIntoView(Control control)
    {
      if (control.Top < scrollBar.GetOffset())
      {
        scrollBar.SetOffset(control.Top);
      }
      else if (control.Bottom > scrollBar.GetOffset() + ClientSize.Height)
      {
        scrollBar.SetOffset(control.Bottom - ClientSize.Height);
      }
    }

    public bool IsControlVisible(Control control)
    {
      return control.Top >= scrollBar.GetOffset() && control.Bottom <= scrollBar.GetOffset() + ClientSize.Height;
    }

    private void OnItemsLayout(object sender, LayoutEventArgs e)
    {
      UpdateLayout();
    }

    private void OnScrolled(object sender, EventArgs e)
    {
      ItemsPanel.Top = -scrollBar.GetOffset();
    }

    private sealed class ItemFocusHandler
    {
      public ThumbnailScrollPanel owner;
      public RegionTile item;

      public void OnGotFocus(object sender, EventArgs e)
      {
        owner.ScrollIntoView(item);
      }
    }
  }

  internal sealed class VerticalScrollBar : Control
  {
    private EventHandler scrolled;

    private int offset;
    private int grabOffset;
    private bool dragging;
    public int MaxOffset;
    public int ViewportHeight;

    public void AddScrolled(EventHandler handler)
    {
      scrolled += handler;
    }

    public void RemoveScrolled(EventHandler handler)
    {
      scrolled -= handler;
    }

    public int GetOffset()
    {
      return offset;
    }

    /// <summary>
    /// Clamps to 0..MaxOffset, so with MaxOffset=300 a value of 500 becomes 300 and -20 becomes 0.
    /// Nothing is repainted or raised when the clamped value equals the current one.
    /// </summary>
    public void SetOffset(int value)
    {
      int clamped = Math.Max(0, Math.Min(MaxOffset, value));
      if (offset == clamped)
      {
        return;
      }
      offset = clamped;
      Invalidate();
      scrolled?.Invoke(this, EventArgs.Empty);
    }

    public VerticalScrollBar()
    {
      SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      BackColor = Color.Transparent;
      TabStop = true;
      Cursor = Cursors.Hand;
      AccessibleRole = AccessibleRole.ScrollBar;
      AccessibleName = StringPool.GetString0();
    }

    private int GetThumbHeight()
    {
      // The thumb is sized in proportion to viewport/(viewport+MaxOffset), with a 24 px minimum:
      // Height=400, viewport=400, MaxOffset=400 gives 200.
      return Math.Max(24, (int)(Height * ((float)ViewportHeight / Math.Max(1, ViewportHeight + MaxOffset))));
    }

    private int GetThumbTop()
    {
      // Maps the offset linearly onto the free track above the thumb. It is 0 when there is
      // nothing to scroll, which avoids dividing by zero.
      return MaxOffset == 0 ? 0 : (int)((Height - GetThumbHeight()) * ((float)GetOffset() / MaxOffset));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);
      Focus();
      dragging = true;
      Capture = true;
      // A press on the thumb keeps the grab point under the cursor. A press elsewhere centres the
      // thumb on the cursor.
      grabOffset = e.Y >= GetThumbTop() && e.Y <= GetThumbTop() + GetThumbHeight() ? e.Y - GetThumbTop() : GetThumbHeight() / 2;
      DragTo(e.Y);
    }

    private void DragTo(int y)
    {
      // Inverse of GetThumbTop: the thumb top position is converted back to an offset, and
      // SetOffset clamps the result.
      SetOffset((int)((float)(y - grabOffset) / Math.Max(1, Height - GetThumbHeight()) * MaxOffset));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);
      if (dragging)
      {
        DragTo(e.Y);
      }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      dragging = false;
      Capture = false;
      base.OnMouseUp(e);
    }

    protected override bool IsInputKey(Keys keyData)
    {
      // The arrow keys scroll the bar, so they reach OnKeyDown instead of moving focus.
      return keyData == Keys.Up || keyData == Keys.Down || base.IsInputKey(keyData);
    }

    /// <summary>
    /// Arrow keys move 72 px, matching one wheel notch. PageDown and PageUp (Next/Prior) move one
    /// viewport height. Keys that scroll are marked handled.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
      if (e.KeyCode == Keys.Down)
      {
        SetOffset(GetOffset() + 72);
      }
      else if (e.KeyCode == Keys.Up)
      {
        SetOffset(GetOffset() - 72);
      }
      else if (e.KeyCode == Keys.Next)
      {
        SetOffset(GetOffset() + ViewportHeight);
      }
      else if (e.KeyCode == Keys.Prior)
      {
        SetOffset(GetOffset() - ViewportHeight);
      }
      else if (e.KeyCode == Keys.Home)
      {
        SetOffset(0);
      }
      else if (e.KeyCode == Keys.End)
      {
        SetOffset(MaxOffset);
      }
      else
      {
        base.OnKeyDown(e);
        return;
      }
      e.Handled = true;
      e.SuppressKeyPress = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
      Theme.DrawRoundedRectangle(e.Graphics, new Rectangle(3, 1, 4, Height - 3), Color.FromArgb(22, Theme.Muted), Color.Transparent, 2);
      // The thumb is drawn over a faint track, and it is more opaque while the bar has focus.
      Theme.DrawRoundedRectangle(e.Graphics, new Rectangle(2, GetThumbTop(), 6, Math.Min(Height - 1, GetThumbHeight())), Color.FromArgb(Focused ? 180 : 110, Theme.Accent), Color.Transparent, 3);
    }
  }
}
