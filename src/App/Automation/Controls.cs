/*
 * Custom-painted WinForms controls that share one dark look through Theme colors and Theme's
 * rounded-rectangle helpers. RippleButton draws its own background, an optional click ripple, its
 * text and a focus box. SelectionButton builds on it: each click opens a freshly built drop-down
 * of its Options, and it raises its own event when the chosen index changes. DarkColorTable colors
 * that drop-down. RegionTile paints a card from a BTEBlock.Region, an active flag and a latency
 * reading, in English or Arabic according to UseArabicNames.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using App.Strings;
using BTEBlock;

namespace App.Automation
{
	/// <summary>
	/// All drawing happens in OnPaint. IsSelected, IsHighlighted and IsEmphasized only pick colors,
	/// and setting them does not repaint, so callers must Invalidate afterwards.
	/// </summary>
	public class RippleButton : Button
	{
		private bool isHovered;

		/// <summary>
		/// Runs from 1 down toward 0 after a press; at 0 or below, no ripple is drawn.
		/// </summary>
		private float rippleProgress;

		private Point rippleCenter;

		/// <summary>
		/// Created on the first press and reused for every later press.
		/// </summary>
		private Timer rippleTimer;

		public bool IsSelected;

		public bool IsHighlighted;

		public bool IsEmphasized;

		public RippleButton()
		{
			// UserPaint with double buffering lets OnPaint own every pixel without flicker.
			base.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, value: true);
			base.FlatStyle = FlatStyle.Flat;
			base.FlatAppearance.BorderSize = 0;
			BackColor = Theme.Surface;
			ForeColor = Color.White;
			Cursor = Cursors.Hand;
			Height = 42;
			Margin = new Padding(4);
			Padding = new Padding(10, 2, 10, 2);
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			isHovered = true;
			Invalidate();
			base.OnMouseEnter(e);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			isHovered = false;
			Invalidate();
			base.OnMouseLeave(e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (Theme.AnimateRipple)
			{
				// Every press resets progress to 1 and moves the center, even mid-animation, so
				// the ripple restarts at the new point.
				rippleProgress = 1f;
				rippleCenter = e.Location;
				if (rippleTimer == null)
				{
					// At 40 ms per tick and 0.12 per tick, progress goes 1, 0.88, … 0.04, then
					// -0.08 on the ninth tick, so the animation lasts about 360 ms.
					rippleTimer = new Timer
					{
						Interval = 40
					};
					rippleTimer.Tick += OnRippleTick;
				}
				rippleTimer.Start();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && rippleTimer != null)
			{
				rippleTimer.Dispose();
			}
			base.Dispose(disposing);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics graphics = e.Graphics;
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			// Fill precedence is selected, then highlighted, then hovered, then plain Surface.
			Color fill = (IsSelected ? Theme.Orange : ((!IsHighlighted) ? (isHovered ? Color.FromArgb(48, 49, 71) : Theme.Surface) : Color.FromArgb(68, 54, 102)));
			Color border = Color.FromArgb(55, Theme.Muted);
			// Disabled buttons override this color with Muted when the text is drawn.
			Color textColor = (IsSelected ? Theme.Background : ((!IsEmphasized) ? Color.White : Theme.Red));
			Theme.DrawRoundedRectangle(graphics, new Rectangle(1, 1, base.Width - 3, base.Height - 3), fill, IsHighlighted ? Theme.Accent : border, 10);
			if (rippleProgress > 0f && Theme.AnimateRipple)
			{
				// The state is saved so that the ripple's clip region is undone before the text
				// and focus box are drawn.
				GraphicsState state = graphics.Save();
				using (GraphicsPath path = Theme.RoundedRectangle(new Rectangle(1, 1, base.Width - 3, base.Height - 3), 10))
				{
					graphics.SetClip(path);
				}
				// The radius grows as progress falls while alpha fades. With Width 200 at progress
				// 0.52, radius is 0.48*200 = 96 px and alpha is (int)(0.52*38) = 19.
				float radius = (1f - rippleProgress) * base.Width;
				using (SolidBrush brush = new SolidBrush(Color.FromArgb((int)(rippleProgress * 38f), IsSelected ? Color.White : Theme.Accent)))
				{
					graphics.FillEllipse(brush, rippleCenter.X - radius, rippleCenter.Y - radius, radius * 2f, radius * 2f);
				}
				graphics.Restore(state);
			}
			TextFormatFlags textFormatFlags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
			// Any character in U+0600–U+06FF switches the text to right-to-left layout.
			if (Text.Any(IsArabicChar))
			{
				textFormatFlags |= TextFormatFlags.RightToLeft;
			}
			TextRenderer.DrawText(graphics, base.Text, base.Font, new Rectangle(8, 3, base.Width - 16, base.Height - 6), base.Enabled ? textColor : Theme.Muted, textFormatFlags);
			if (Focused)
			{
				using (Pen pen = new Pen(Theme.Accent))
				{
					graphics.DrawRectangle(pen, 5, 5, base.Width - 11, base.Height - 11);
				}
			}
		}

		private void OnRippleTick(object sender, EventArgs e)
		{
			rippleProgress -= 0.12f;
			Invalidate();
			// After the stop, progress is no longer above 0, so OnPaint skips the ripple on later
			// paints.
			if (rippleProgress <= 0f)
			{
				rippleTimer.Stop();
			}
		}

		private static bool IsArabicChar(char c)
		{
			return c >= '\u0600' && c <= '\u06ff';
		}
	}
	/// <summary>
	/// The button's Text always mirrors the current selection, and the selection changes only
	/// through SetSelectedIndex.
	/// </summary>
	public sealed class SelectionButton : RippleButton
	{
		/// <summary>
		/// The menu is rebuilt from this list on every click. The current index and Text are not
		/// rechecked when the list is edited.
		/// </summary>
		public readonly List<string> Options = new List<string>();

		/// <summary>
		/// -1 means nothing is selected.
		/// </summary>
		private int selectedIndex = -1;

		private ContextMenuStrip menu;

		private EventHandler selectionChanged;

		public void AddSelectionChanged(EventHandler handler)
		{
			selectionChanged += handler;
		}

		public void RemoveSelectionChanged(EventHandler handler)
		{
			selectionChanged -= handler;
		}

		public int GetSelectedIndex()
		{
			return selectedIndex;
		}

		public void SetSelectedIndex(int value)
		{
			// Accepts -1 through Options.Count-1. With three options, 3 throws and -1 clears the
			// selection.
			if (value < -1 || value >= Options.Count)
			{
				throw new ArgumentOutOfRangeException(StringPool.GetString517());
			}
			// Computed before assignment, so re-setting the same index refreshes Text but raises
			// no event.
			bool changed = selectedIndex != value;
			selectedIndex = value;
			base.Text = ((value < 0) ? StringPool.GetString3() : (Options[value] + StringPool.GetString518()));
			Invalidate();
			if (changed && selectionChanged != null)
			{
				selectionChanged(this, EventArgs.Empty);
			}
		}

		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			// The previous menu is disposed first, so at most one menu object is alive per button.
			if (menu != null)
			{
				menu.Dispose();
			}
			menu = new ContextMenuStrip
			{
				BackColor = Theme.Surface,
				ForeColor = Color.White,
				ShowImageMargin = false,
				Font = base.Font,
				Renderer = new ToolStripProfessionalRenderer(new DarkColorTable())
			};
			for (int index = 0; index < Options.Count; index++)
			{
				// Each item gets its own handler object holding its index, so a click reports that
				// item's position.
				ItemClickHandler handler = new ItemClickHandler();
				handler.Owner = this;
				handler.ItemIndex = index;
				ToolStripMenuItem toolStripMenuItem = new ToolStripMenuItem(Options[index])
				{
					ForeColor = Color.White,
					BackColor = Theme.Surface,
					Checked = (index == selectedIndex)
				};
				toolStripMenuItem.Click += handler.OnItemClicked;
				menu.Items.Add(toolStripMenuItem);
			}
			// Opens with its top-left corner at the button's bottom-left.
			menu.Show(this, new Point(0, base.Height));
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && menu != null)
			{
				menu.Dispose();
			}
			base.Dispose(disposing);
		}

		private sealed class ItemClickHandler
		{
			public int ItemIndex;

			public SelectionButton Owner;

			public void OnItemClicked(object sender, EventArgs e)
			{
				Owner.SetSelectedIndex(ItemIndex);
			}
		}
	}
	/// <summary>
	/// Only these four colors are overridden; all others keep the ProfessionalColorTable values.
	/// </summary>
	internal sealed class DarkColorTable : ProfessionalColorTable
	{
		public override Color ToolStripDropDownBackground => Theme.Surface;

		public override Color MenuBorder => Theme.Muted;

		public override Color MenuItemSelected => Color.FromArgb(68, 54, 102);

		public override Color MenuItemBorder => Theme.Accent;
	}
	/// <summary>
	/// Paints nothing until CurrentRegion is set. Changes to its public fields appear only after
	/// RefreshAccessibility or Invalidate.
	/// </summary>
	public sealed class RegionTile : Control
	{
		/// <summary>
		/// Static, so every tile shares these font instances.
		/// </summary>
		private static readonly Font badgeFont = new Font(StringPool.GetString85(), 9f, FontStyle.Bold);

		private static readonly Font titleFont = new Font(StringPool.GetString85(), 11f, FontStyle.Bold);

		private static readonly Font idFont = new Font(StringPool.GetString85(), 8.5f);

		private static readonly Font statusFont = new Font(StringPool.GetString85(), 8.5f, FontStyle.Bold);

		private static readonly Font latencyFont = new Font(StringPool.GetString85(), 9f, FontStyle.Bold);

		public BTEBlock.Region CurrentRegion;

		public bool IsActive;

		public bool UseArabicNames;

		/// <summary>
		/// Starts as Unknown, so GetStatusText returns its final fallback until a reading is
		/// assigned.
		/// </summary>
		public LatencyReading Latency = new LatencyReading
		{
			State = ItemKind.Unknown
		};

		private bool isHovered;

		public RegionTile()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, value: true);
			Height = 78;
			TabStop = true;
			Cursor = Cursors.Hand;
			AccessibleRole = AccessibleRole.CheckButton;
			Margin = new Padding(0, 0, 10, 8);
			BackColor = Theme.Background;
		}

		/// <summary>
		/// Does nothing while CurrentRegion is null; otherwise it rebuilds the accessible name and
		/// description, then repaints.
		/// </summary>
		public void RefreshAccessibility()
		{
			if (CurrentRegion != null)
			{
				AccessibleName = (UseArabicNames ? CurrentRegion.NameAr : CurrentRegion.NameEn) + StringPool.GetString33() + (IsActive ? StringPool.GetString431() : StringPool.GetString430());
				AccessibleDescription = GetStatusText();
				Invalidate();
			}
		}

		/// <summary>
		/// State Third with a value gives the milliseconds plus a suffix. Second, First, Fourth and
		/// Fifth each pick an English or Arabic string. Third without a value, Unknown and any
		/// other state fall to the last return.
		/// </summary>
		public string GetStatusText()
		{
			if (Latency.State == ItemKind.Third && Latency.Milliseconds.HasValue)
			{
				return $"{Latency.Milliseconds.Value}{StringPool.GetString414()}";
			}
			if (Latency.State == ItemKind.Second)
			{
				if (!UseArabicNames)
				{
					return StringPool.GetString432();
				}
				return StringPool.GetString433();
			}
			if (Latency.State == ItemKind.First)
			{
				if (!UseArabicNames)
				{
					return StringPool.GetString434();
				}
				return StringPool.GetString435();
			}
			if (Latency.State == ItemKind.Fourth)
			{
				if (!UseArabicNames)
				{
					return StringPool.GetString436();
				}
				return StringPool.GetString437();
			}
			if (Latency.State == ItemKind.Fifth)
			{
				if (!UseArabicNames)
				{
					return StringPool.GetString438();
				}
				return StringPool.GetString439();
			}
			return StringPool.GetString209();
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			isHovered = true;
			Invalidate();
			base.OnMouseEnter(e);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			isHovered = false;
			Invalidate();
			base.OnMouseLeave(e);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Space or Enter acts as a click. SuppressKeyPress keeps the key from producing a
			// character.
			if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
			{
				OnClick(EventArgs.Empty);
				e.Handled = true;
				e.SuppressKeyPress = true;
			}
			base.OnKeyDown(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (CurrentRegion == null)
			{
				return;
			}
			Graphics graphics = e.Graphics;
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			// The dot and the status label are red for active tiles and green otherwise.
			Color statusColor = (IsActive ? Theme.Red : Theme.Green);
			// A focus border in Orange wins over the active and hover border colors. The fill
			// depends only on active and hover.
			Theme.DrawRoundedRectangle(graphics, new Rectangle(1, 1, base.Width - 3, base.Height - 3), IsActive ? Color.FromArgb(44, 31, 45) : (isHovered ? Color.FromArgb(38, 38, 59) : Theme.Surface), base.Focused ? Theme.Orange : (IsActive ? Color.FromArgb(90, Theme.Red) : Color.FromArgb(36, Theme.Muted)), 12);
			Theme.DrawRoundedRectangle(graphics, new Rectangle(12, 18, 38, 38), Color.FromArgb(32, Theme.Accent), Color.FromArgb(28, Theme.Accent), 10);
			// Tests run in order and the first match wins: two specific ids, then any MiddleEast
			// region, then the remaining ids, then a fallback. Reordering would change badges for
			// MiddleEast regions that also match a later id.
			string badge = ((CurrentRegion.Id == StringPool.GetString61()) ? StringPool.GetString449() : ((CurrentRegion.Id == StringPool.GetString65()) ? StringPool.GetString448() : (CurrentRegion.MiddleEast ? StringPool.GetString447() : ((CurrentRegion.Id == StringPool.GetString63()) ? StringPool.GetString446() : ((CurrentRegion.Id == StringPool.GetString69()) ? StringPool.GetString445() : ((CurrentRegion.Id == StringPool.GetString71()) ? StringPool.GetString444() : ((CurrentRegion.Id == StringPool.GetString79()) ? StringPool.GetString443() : ((CurrentRegion.Id == StringPool.GetString81()) ? StringPool.GetString442() : ((CurrentRegion.Id == StringPool.GetString77() || CurrentRegion.Id == StringPool.GetString75() || CurrentRegion.Id == StringPool.GetString73()) ? StringPool.GetString441() : StringPool.GetString440())))))))));
			TextRenderer.DrawText(graphics, badge, badgeFont, new Rectangle(12, 18, 38, 38), Theme.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
			TextFormatFlags textFormatFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
			if (UseArabicNames)
			{
				textFormatFlags |= TextFormatFlags.Right | TextFormatFlags.RightToLeft;
			}
			// English names are title-cased with the invariant culture, then a substring is
			// replaced. Arabic names are drawn as stored.
			TextRenderer.DrawText(graphics, UseArabicNames ? CurrentRegion.NameAr : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(CurrentRegion.NameEn).Replace(StringPool.GetString450(), StringPool.GetString451()), titleFont, new Rectangle(59, 9, base.Width - 83, 29), Color.White, textFormatFlags);
			TextRenderer.DrawText(graphics, CurrentRegion.Id.ToUpperInvariant(), idFont, new Rectangle(60, 44, 48, 22), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
			// For state Third: 80 ms or less is green, up to 150 is orange, above that is red; for
			// example, 120 ms is orange. A null value fails both lifted comparisons and gives red.
			// Every other state is muted.
			Color latencyColor = ((Latency.State == ItemKind.Third) ? (Latency.Milliseconds <= 80 ? Theme.Green : (Latency.Milliseconds <= 150 ? Theme.Orange : Theme.Red)) : Theme.Muted);
			Theme.DrawRoundedRectangle(graphics, new Rectangle(base.Width - 77, 42, 64, 26), Color.FromArgb(18, latencyColor), Color.FromArgb(22, latencyColor), 8);
			TextRenderer.DrawText(graphics, GetStatusText(), latencyFont, new Rectangle(base.Width - 76, 42, 62, 26), latencyColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
			using (SolidBrush brush = new SolidBrush(statusColor))
			{
				graphics.FillEllipse(brush, base.Width - 18, 20, 6, 6);
			}
			// The left edge is clamped to 110, so on narrow tiles the label does not slide left
			// over the id text that ends at x=108.
			TextRenderer.DrawText(graphics, UseArabicNames ? (IsActive ? StringPool.GetString455() : StringPool.GetString454()) : (IsActive ? StringPool.GetString453() : StringPool.GetString452()), statusFont, new Rectangle(Math.Max(110, base.Width - 143), 44, 57, 22), statusColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
		}
	}
}
