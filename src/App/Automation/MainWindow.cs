using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BTEBlock;

namespace App.Automation
{
	/// <summary>
	/// The main window: a row of job buttons and the language choice above one tile per region.
	/// </summary>
	public sealed class MainWindow : Form
	{
		public readonly BTEBlock.Settings Settings = FirewallApplier.Load();

		private readonly List<RegionTile> tiles = new List<RegionTile>();

		private readonly PingProber prober = new PingProber();

		private readonly SelectionButton language = new SelectionButton { Width = 130 };

		public MainWindow()
		{
			Text = "Region blocker";
			BackColor = Theme.Background;
			ClientSize = new Size(940, 560);
			FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(6) };
			AddButton(bar, "Measure", Measure);
			AddButton(bar, "Game", () => AddGame());
			AddButton(bar, "Block", () => FirewallManager.Block(Settings));
			AddButton(bar, "Unblock", Unblock);
			AddButton(bar, "Report", () => MessageBox.Show(this, FirewallManager.BuildReport(Settings), Text));
			AddButton(bar, "Check", () => MessageBox.Show(this, FirewallManager.VerifyRuleSupport(), Text));
			language.Options.Add("English");
			language.Options.Add("العربية");
			language.SetSelectedIndex(0);
			language.AddSelectionChanged(OnLanguageChanged);
			bar.Controls.Add(language);
			ThumbnailScrollPanel panel = new ThumbnailScrollPanel { Dock = DockStyle.Fill };
			foreach (BTEBlock.Region region in Settings.Catalog.Regions)
			{
				RegionTile tile = new RegionTile { CurrentRegion = region, IsActive = Settings.Blocked.Contains(region.Id), Width = 290 };
				tile.Click += OnTileClick;
				tile.RefreshAccessibility();
				tiles.Add(tile);
				panel.AddItem(tile);
			}
			Controls.Add(panel);
			Controls.Add(bar);
		}

		private void AddButton(FlowLayoutPanel bar, string text, Action job)
		{
			AddButton(bar, text, () =>
			{
				job();
				return Task.FromResult(0);
			});
		}

		/// <summary>
		/// A job's exception is shown with its message, and the window stays usable.
		/// </summary>
		private void AddButton(FlowLayoutPanel bar, string text, Func<Task> job)
		{
			RippleButton button = new RippleButton { Text = text, Width = 104 };
			button.Click += async (sender, e) =>
			{
				try
				{
					await job();
				}
				catch (Exception ex)
				{
					MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			};
			bar.Controls.Add(button);
		}

		private async Task Measure()
		{
			foreach (RegionTile tile in tiles)
			{
				tile.Latency = new LatencyReading { RegionId = tile.CurrentRegion.Id, State = ItemKind.First };
				tile.RefreshAccessibility();
			}
			Progress<LatencyReading> progress = new Progress<LatencyReading>(reading =>
			{
				RegionTile tile = tiles.First(t => t.CurrentRegion.Id == reading.RegionId);
				tile.Latency = reading;
				tile.RefreshAccessibility();
			});
			await prober.MeasureAllAsync(Settings.Catalog.Regions, progress, CancellationToken.None);
		}

		private void AddGame()
		{
			using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Programs (*.exe)|*.exe" })
			{
				if (dialog.ShowDialog(this) == DialogResult.OK && !Settings.GamePaths.Contains(dialog.FileName))
				{
					Settings.GamePaths.Add(dialog.FileName);
					FirewallApplier.Save(Settings);
				}
			}
		}

		private void Unblock()
		{
			FirewallManager.Unblock(Settings);
			Settings.Blocked.Clear();
			foreach (RegionTile tile in tiles)
			{
				tile.IsActive = false;
				tile.RefreshAccessibility();
			}
		}

		private void OnTileClick(object sender, EventArgs e)
		{
			RegionTile tile = (RegionTile)sender;
			tile.IsActive = !tile.IsActive;
			Settings.Blocked.Remove(tile.CurrentRegion.Id);
			if (tile.IsActive)
			{
				Settings.Blocked.Add(tile.CurrentRegion.Id);
			}
			tile.RefreshAccessibility();
		}

		private void OnLanguageChanged(object sender, EventArgs e)
		{
			foreach (RegionTile tile in tiles)
			{
				tile.UseArabicNames = language.GetSelectedIndex() == 1;
				tile.RefreshAccessibility();
			}
		}
	}
}
