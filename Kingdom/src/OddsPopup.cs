/*
 * Shows a centered popup listing a summon banner's rarity rates, shard split, featured hero and
 * pity rules as BBCode text. _Ready moves the scene's title into a header row with a second close
 * button, sizes the panel to the viewport and hides it. ShowForBanner dims the screen, prints a
 * loading line, then awaits the server's odds. Any piece the server leaves blank falls back to the
 * banner's own data. Either close button hides the panel and the dim layer together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Kingdom.Shared.Heroes;
using Kingdom.Client.Content;

public partial class OddsPopup : Panel
{
	private VBoxContainer _mainVBox;
	private RichTextLabel _oddsList;
	private Label _pityRules;
	private Button _closeBtn;
	private Button _topCloseBtn;
	private ColorRect _dimBg;

	public override void _Ready()
	{
		ClipContents = true;
		_mainVBox = GetNode<VBoxContainer>("VBox");
		_oddsList = GetNode<RichTextLabel>("VBox/OddsList");
		_pityRules = GetNode<Label>("VBox/PityRules");
		_pityRules.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_closeBtn = GetNode<Button>("VBox/CloseBtn");

		SetupTopHeader();
		_closeBtn.Pressed += ClosePopup;

		// Re-centering on each viewport resize keeps the open popup fitted to the screen.
		if (GetViewport() != null)
			GetViewport().SizeChanged += UpdateResponsiveBounds;
		
		UpdateResponsiveBounds();
		Visible = false; // Start hidden
	}

	private void SetupTopHeader()
	{
		Label title = GetNodeOrNull<Label>("VBox/Title");
		HBoxContainer headerHBox = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		headerHBox.AddThemeConstantOverride("separation", 6);
		
		if (title != null)
		{
			// The title has to leave the VBox before it can join the header row, and moving the
			// row to index 0 puts it above the list.
			_mainVBox.RemoveChild(title);
			title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			title.VerticalAlignment = VerticalAlignment.Center;
			title.AddThemeFontSizeOverride("font_size", 15);
			headerHBox.AddChild(title);
		}

		_topCloseBtn = new Button { Text = "✕" };
		_topCloseBtn.CustomMinimumSize = new Vector2(32, 28);
		_topCloseBtn.TooltipText = "Close";
		_topCloseBtn.Pressed += ClosePopup;
		headerHBox.AddChild(_topCloseBtn);

		_mainVBox.AddChild(headerHBox);
		_mainVBox.MoveChild(headerHBox, 0);
	}

	public void UpdateResponsiveBounds()
	{
		if (!IsInsideTree()) return;
		Vector2 screenSize = GetViewport().GetVisibleRect().Size;
		// A non-positive visible size falls back to 1280x720, which gives a width of min(1248,
		// clamp(537.6, 440, 540)) = 537.6 and a height of 446.4.
		if (screenSize.X <= 0 || screenSize.Y <= 0) screenSize = new Vector2(1280, 720);

		float idealWidth = Mathf.Min(screenSize.X - 32f, Mathf.Clamp(screenSize.X * 0.42f, 440f, 540f));
		float idealHeight = Mathf.Min(screenSize.Y - 32f, Mathf.Clamp(screenSize.Y * 0.62f, 360f, 460f));

		// These floors win over the 32-pixel margin: a 300-pixel-wide view yields 268, which is
		// raised to 320.
		idealWidth = Mathf.Max(320f, idealWidth);
		idealHeight = Mathf.Max(300f, idealHeight);

		// Anchor to center
		SetAnchorsPreset(LayoutPreset.Center, keepOffsets: false);
		OffsetLeft = -idealWidth / 2f;
		OffsetRight = idealWidth / 2f;
		OffsetTop = -idealHeight / 2f;
		OffsetBottom = idealHeight / 2f;
	}

	public void ClosePopup()
	{
		Visible = false;
		// The dim layer is added under the parent, not this panel, so its validity is checked
		// before it is touched.
		if (_dimBg != null && GodotObject.IsInstanceValid(_dimBg))
			_dimBg.Visible = false;
	}

	public async void ShowForBanner(SummonBannerDto banner)
	{
		if (banner == null) return;

		UpdateResponsiveBounds();
		EnsureDim();
		Visible = true;
		MoveToFront();

		_oddsList.Clear();
		_oddsList.AppendText("Loading odds from server...");
		_pityRules.Text = string.Empty;

		try
		{
			// Try fetching from network server API first
			SummonOddsInfo serverOdds = await NetworkClient.Instance.GetSummonOddsAsync(banner.Id);
			// Server odds are used only when that list is non-empty; otherwise the banner's own
			// odds are used, or an empty list if it has none.
			List<SummonOddsEntry> entries = (serverOdds?.Odds != null && serverOdds.Odds.Count > 0)
				? serverOdds.Odds
				: (banner.Odds ?? new List<SummonOddsEntry>());

			_oddsList.Clear();
			if (entries.Count == 0)
			{
				_oddsList.AppendText("No odds data returned by server.");
				_pityRules.Text = string.Empty;
				return;
			}

			string bannerName = StreamedContent.SanitizeBbCode(!string.IsNullOrWhiteSpace(banner.DisplayName) ? banner.DisplayName : banner.Id);
			_oddsList.AppendText($"[b]{bannerName} — Published Rarity Rates[/b]\n");

			// Odds act as weights: 5, 15 and 80 sum to 100, giving 5%, 15% and 80%. A non-positive
			// total prints each raw value instead. Higher rarity enum values are listed first.
			double totalWeight = entries.Sum(o => o.Odds);
			foreach (var odd in entries.OrderByDescending(o => (int)o.Rarity))
			{
				double pct = totalWeight > 0 ? (odd.Odds / totalWeight) * 100 : odd.Odds;
				string pctStr = pct.ToString("0.##");
				_oddsList.AppendText($"• [color=#{GetColorHex(odd.Rarity)}][b]{odd.Rarity}[/b][/color]: {pctStr}%\n");
			}

			// Append Whole vs Shards Probability breakdown
			SummonBannerConfig refBanner = SummonOddsTable.GetBanner(banner.Id);
			if (refBanner?.ShardVsHero != null && refBanner.ShardVsHero.WholeHeroChance > 0)
			{
				int wholeChance = refBanner.ShardVsHero.WholeHeroChance;
				// A 30% whole-hero chance leaves 70% for shards, and any chance above 100 gives
				// shards 0.
				int shardChance = Math.Max(0, 100 - wholeChance);
				int sMin = refBanner.ShardVsHero.ShardMin;
				int sMax = refBanner.ShardVsHero.ShardMax;

				_oddsList.AppendText("\n[b]Whole Starwarden vs. Shards Breakdown[/b]\n");
				_oddsList.AppendText($"• [color=#a8f0b8]Whole Starwarden[/color]: {wholeChance}% (if already owned, converts to rarity duplicate shards)\n");
				_oddsList.AppendText($"• [color=#9cd0ff]Starwarden Shards[/color]: {shardChance}% ({sMin}–{sMax} shards per pull)\n");
			}

			// The server's featured name wins; otherwise the banner's hero id is looked up for a
			// display name, and a blank result adds no line.
			string featuredId = !string.IsNullOrWhiteSpace(serverOdds?.FeaturedHeroName)
				? serverOdds.FeaturedHeroName
				: (!string.IsNullOrWhiteSpace(banner.FeaturedHeroId) ? HeroDefinitionLoader.GetHeroDisplayName(banner.FeaturedHeroId) : string.Empty);

			if (!string.IsNullOrWhiteSpace(featuredId))
			{
				string featuredName = StreamedContent.SanitizeBbCode(featuredId);
				_oddsList.AppendText($"\n[b]Featured Starwarden:[/b] [color=#ffe070]{featuredName}[/color]\n");
			}

			// Pity text comes from the server first, then the local table, and a blank result
			// leaves the label empty.
			string pityDesc = !string.IsNullOrWhiteSpace(serverOdds?.PityDescription)
				? serverOdds.PityDescription
				: SummonOddsTable.GetPityDescription(banner.Id);
			_pityRules.Text = string.IsNullOrWhiteSpace(pityDesc) ? string.Empty : $"Pity Rules: {pityDesc}";
		}
		catch (Exception ex)
		{
			// Any failure replaces the list with the exception message, while the pity label keeps
			// the empty text set before the await.
			_oddsList.Clear();
			_oddsList.AppendText("Error loading odds: " + ex.Message);
		}
	}

	private void EnsureDim()
	{
		// An existing dim layer is reused and re-raised, with the dim at 28 just below the popup
		// at 29.
		if (_dimBg != null && GodotObject.IsInstanceValid(_dimBg))
		{
			_dimBg.Visible = true;
			_dimBg.ZIndex = 28;
			ZIndex = 29;
			return;
		}
		_dimBg = new ColorRect { Color = new Color(0, 0, 0, 0.55f) };
		_dimBg.ZIndex = 28;
		_dimBg.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		// Without a parent the new dim is never added, and the popup's ZIndex is left unchanged.
		Node parent = GetParent();
		if (parent != null)
		{
			parent.AddChild(_dimBg);
			ZIndex = 29;
		}
	}

	/// <summary>
	/// Any rarity not listed gets a grey fallback colour.
	/// </summary>
	private string GetColorHex(HeroRarity r)
	{
		return r switch
		{
			HeroRarity.Starforged => "ffe070",
			HeroRarity.Gold => "c08cff",
			HeroRarity.Silver => "8cc0ff",
			HeroRarity.Bronze => "66a070",
			_ => "a0a0a8"
		};
	}
}
