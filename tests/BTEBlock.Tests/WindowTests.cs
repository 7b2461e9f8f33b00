using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App.Automation;
using Xunit;

namespace BTEBlock.Tests
{
    public class WindowTests
    {
        private static void Raise(Control control, string handler, EventArgs e)
        {
            control.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });
        }

        private static IEnumerable<T> Find<T>(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => c is T found ? new[] { found } : Find<T>(c));
        }

        [Fact]
        public void ThumbnailTakesTheSquareCropThatItsCommentDescribes()
        {
            using (Bitmap source = new Bitmap(1000, 800))
            {
                using (Graphics graphics = Graphics.FromImage(source))
                {
                    graphics.Clear(Color.Blue);
                    graphics.FillRectangle(Brushes.Red, 530, 8, 470, 470);
                }
                using (Bitmap thumbnail = ThumbnailHelper.CreateThumbnail(source, 20))
                {
                    foreach (Point point in new[] { new Point(2, 2), new Point(17, 2), new Point(2, 17), new Point(17, 17) })
                    {
                        Color color = thumbnail.GetPixel(point.X, point.Y);
                        Assert.True(color.R > 200 && color.B < 50, point + " is " + color);
                    }
                }
            }
        }

        [Fact]
        public void SelectionButtonRejectsAnIndexOutOfRangeAndRaisesItsEventOnlyOnAChange()
        {
            using (SelectionButton button = new SelectionButton())
            {
                button.Options.AddRange(new[] { "one", "two" });
                int changes = 0;
                button.AddSelectionChanged((sender, e) => changes++);
                button.SetSelectedIndex(1);
                button.SetSelectedIndex(1);
                Assert.Equal(1, changes);
                Assert.Throws<ArgumentOutOfRangeException>(() => button.SetSelectedIndex(2));
                Assert.Throws<ArgumentOutOfRangeException>(() => button.SetSelectedIndex(-2));
                Assert.Equal(1, button.GetSelectedIndex());
            }
        }

        [Fact]
        public void ScrollPanelScrolls72PixelsANotchAndStopsAtItsEnds()
        {
            using (Form form = new Form { ClientSize = new Size(320, 200) })
            {
                ThumbnailScrollPanel panel = new ThumbnailScrollPanel { Dock = DockStyle.Fill };
                form.Controls.Add(panel);
                for (int n = 0; n < 10; n++)
                {
                    panel.AddItem(new RegionTile { Width = 280 });
                }
                form.Show();
                int end = panel.ClientSize.Height - panel.ItemsPanel.Height;
                Assert.True(end < -144);
                Raise(panel, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, -120));
                Assert.Equal(-72, panel.ItemsPanel.Top);
                Raise(panel, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, -120 * 50));
                Assert.Equal(end, panel.ItemsPanel.Top);
                Raise(panel, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, 120 * 50));
                Assert.Equal(0, panel.ItemsPanel.Top);

                // The arrow keys are input keys to the bar, so a dialog does not take them to move focus.
                VerticalScrollBar bar = Find<VerticalScrollBar>(panel).Single();
                MethodInfo isInputKey = typeof(Control).GetMethod("IsInputKey", BindingFlags.Instance | BindingFlags.NonPublic);
                Assert.All(new object[] { Keys.Up, Keys.Down }, key => Assert.True((bool)isInputKey.Invoke(bar, new[] { key })));
                Raise(bar, "OnKeyDown", new KeyEventArgs(Keys.Down));
                Assert.Equal(-72, panel.ItemsPanel.Top);
            }
        }

        [Fact]
        public void MainWindowTogglesTilesSwitchesLanguageAndMeasures()
        {
            FirewallManagerTests.DeleteSavedSettings();
            using (MainWindow window = new MainWindow())
            {
                window.Show();
                List<RegionTile> tiles = Find<RegionTile>(window).ToList();
                Assert.Equal(window.Settings.Catalog.Regions, tiles.Select(t => t.CurrentRegion));
                Assert.Equal(11, tiles.Count);

                Raise(tiles[2], "OnKeyDown", new KeyEventArgs(Keys.Space));
                Assert.Equal(new[] { tiles[2].CurrentRegion.Id }, window.Settings.Blocked);
                Assert.True(tiles[2].IsActive);
                Raise(tiles[2], "OnKeyDown", new KeyEventArgs(Keys.Space));
                Assert.Empty(window.Settings.Blocked);

                Find<SelectionButton>(window).Single().SetSelectedIndex(1);
                Assert.All(tiles, tile => Assert.True(tile.UseArabicNames));

                Find<RippleButton>(window).Single(b => b.Text == "Measure").PerformClick();
                DateTime deadline = DateTime.UtcNow.AddSeconds(30);
                while (tiles.Any(t => t.Latency.State != ItemKind.Third) && DateTime.UtcNow < deadline)
                {
                    Application.DoEvents();
                }
                Assert.All(tiles, tile => Assert.Equal(ItemKind.Third, tile.Latency.State));
            }
        }
    }
}
