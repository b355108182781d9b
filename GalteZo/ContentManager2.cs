/*
 * Opens every asset under a lower-cased, forward-slash path and preloads a fixed list of assets
 * one at a time. Asset pairs a type with a name and can load itself through a ContentManager2. The
 * manager walks assetsToPreload in array order and advances numAssetsPreLoaded after each
 * successful load. A caller calls Preload repeatedly until it returns false, and can count the
 * true results against NumAssetsToPreload to measure progress. XNA's ContentManager keeps loaded
 * assets by name, so assets fetched here are served from that store when later Load calls use the
 * same name.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;
using GalteZo.SkinnedModel;

namespace GalteZo
{
	/// <summary>
	/// Value pair of a content type and an asset name; the type is used in ordering, while loading
	/// goes by name alone.
	/// </summary>
	public struct Asset : IComparable<Asset>
	{
		internal Type type;
		internal string name;

		public Asset(Type type, string name)
		{
			this.type = type;
			this.name = name;
		}

		/// <summary>
		/// Orders by name first, then by the full type name as text, both through String.Compare's
		/// culture-aware comparison. Example: two entries named "fonts/consolas9" with types
		/// BitmapFont and Texture2D tie on name, so their order comes from comparing their
		/// namespace-qualified type names.
		/// </summary>
		public int CompareTo(Asset other)
		{
			int result = String.Compare(name, other.name);
			if (result != 0)
				return result;
			return String.Compare(type.ToString(), other.type.ToString());
		}

		/// <summary>
		/// Requests the asset as object, so every kind of asset can go through this one call; the
		/// returned instance is discarded.
		/// </summary>
		public void Preload(ContentManager2 content)
		{
			content.Load<object>(name);
		}
	}

	public class ContentManager2 : ContentManager
	{
		/// <summary>
		/// Internal, so only code in this assembly can create the manager; the service provider is
		/// handed to the base class, which looks up the graphics device service through it.
		/// </summary>
		internal ContentManager2(IServiceProvider serviceProvider)
			: base(serviceProvider) {}

		/// <summary>
		/// Forwards to the base loader unchanged, so caching and type checks stay with the base
		/// class.
		/// </summary>
		public override T Load<T>(string assetName)
		{
			return base.Load<T>(assetName);
		}

		// The content files are named in lower case; the code spells the names in mixed case.
		protected override System.IO.Stream OpenStream(string assetName)
		{
			// Only the path used to open the file is rewritten. Example: "Fonts\\Consolas9"
			// becomes "fonts/consolas9" before the base class resolves it under its root
			// directory. ToLowerInvariant gives the same result whatever the current culture is.
			return base.OpenStream(assetName.ToLowerInvariant().Replace('\\', '/'));
		}

		public void Report()
		{
		}


		/// <summary>
		/// Index of the next entry in assetsToPreload; it only grows, from 0 up to the array
		/// length.
		/// </summary>
		int numAssetsPreLoaded = 0;

		/// <summary>
		/// Load order is array order, so earlier entries are ready first; a repeated name would
		/// simply be requested again.
		/// </summary>
		Asset[] assetsToPreload = {
			new Asset(typeof(Effect), "customsprite"),
			new Asset(typeof(Effect), "particles"),
			new Asset(typeof(Effect), "immediate"),
			new Asset(typeof(Effect), "bitmapfont"),
			new Asset(typeof(BitmapFont), "fonts/consolas9"),
			new Asset(typeof(Texture2D), "fonts/consolas9_0"),
			new Asset(typeof(BitmapFont), "fonts/digital7_22"),
			new Asset(typeof(Texture2D), "fonts/digital7_22_0"),
			new Asset(typeof(BitmapFont), "fonts/digital7_33"),
			new Asset(typeof(Texture2D), "fonts/digital7_33_0"),
			new Asset(typeof(BitmapFont), "fonts/gunplay22"),
			new Asset(typeof(Texture2D), "fonts/gunplay22_0"),
			new Asset(typeof(BitmapFont), "fonts/gunplay32"),
			new Asset(typeof(Texture2D), "fonts/gunplay32_0"),
			new Asset(typeof(BitmapFont), "fonts/gunplay72"),
			new Asset(typeof(Texture2D), "fonts/gunplay72_0"),
			new Asset(typeof(BitmapFont), "fonts/eurostile14"),
			new Asset(typeof(Texture2D), "fonts/eurostile14_0"),
			new Asset(typeof(BitmapFont), "fonts/eurostile22"),
			new Asset(typeof(Texture2D), "fonts/eurostile22_0"),
			new Asset(typeof(BitmapFont), "fonts/eurostile33"),
			new Asset(typeof(Texture2D), "fonts/eurostile33_0"),

			new Asset(typeof(SoundEffect), "sound/interface/multichoice_changevalue_small"),
			new Asset(typeof(SoundEffect), "sound/interface/multichoice_changevalue_small2"),
			new Asset(typeof(SoundEffect), "sound/interface/multichoice_changevalue_big"),
			new Asset(typeof(SoundEffect), "sound/interface/menu_changefocus"),
			new Asset(typeof(SoundEffect), "sound/voice/checkpoint ! a"),

			new Asset(typeof(Texture2D), "textures/interface/warning"),
			new Asset(typeof(Texture2D), "textures/interface/drasalor"),
			new Asset(typeof(Song), "sound/music/dirty lifestyle"),
			new Asset(typeof(Texture2D), "textures/interface/screen1"),
			new Asset((typeof(Texture2D)), "textures/interface/mxhd"),
			new Asset(typeof(Texture2D), "textures/interface/button_small"),

			new Asset(typeof(Texture2D), "textures/interface/left_arrow"),
			new Asset(typeof(Texture2D), "textures/interface/right_arrow"),

			new Asset(typeof(SoundEffect), "sound/interface/mxhd_logo"),
			new Asset(typeof(Texture2D), "textures/interface/screen2"),
			new Asset(typeof(Texture2D), "textures/interface/bike_background"),
			new Asset(typeof(Texture2D), "textures/captures/countryside"),
			new Asset(typeof(Texture2D), "textures/interface/locked"),
			new Asset(typeof(Texture2D), "textures/interface/button_large"),
			new Asset(typeof(Texture2D), "textures/interface/button_verysmall"),
			new Asset(typeof(Texture2D), "textures/captures/oasis"),

			new Asset(typeof(Texture2D), "textures/captures/kheops"),
			new Asset(typeof(Texture2D), "textures/captures/rodeo"),
			new Asset(typeof(Texture2D), "textures/captures/saguaro"),
			new Asset(typeof(SoundEffect), "sound/voice/select your track a"),
			new Asset(typeof(SoundEffect), "sound/voice/oasis a"),

			new Asset(typeof(Model), "models/bikesandbikers/b_red"),
			new Asset(typeof(Effect), "models/default_0"),
			new Asset(typeof(object), "models/b_red_0"),
			new Asset(typeof(object), "models/b_wheel_0"),
			new Asset(typeof(Model), "models/bikesandbikers/b_yellow"),
			new Asset(typeof(object), "models/b_yellow_0"),
			new Asset(typeof(Model), "models/bikesandbikers/b_blue"),
			new Asset(typeof(object), "models/b_blue_0"),
			new Asset(typeof(Model), "models/bikesandbikers/b_green"),
			new Asset(typeof(object), "models/b_green_0"),
			new Asset(typeof(Model), "models/bikesandbikers/b_orange"),
			new Asset(typeof(object), "models/b_orange_0"),
			new Asset(typeof(SoundEffect), "sound/voice/select your bike a"),
			new Asset(typeof(SoundEffect), "sound/voice/red a"),
			new Asset(typeof(Model), "models/bikesandbikers/c_orange"),
			new Asset(typeof(object), "models/c_orange_0"),
			new Asset(typeof(Model), "models/animations/stand"),

			new Asset(typeof(Texture2D), "models/c_green"),
			new Asset(typeof(SoundEffect), "sound/voice/make your choice b"),
			new Asset(typeof(SoundEffect), "sound/voice/green a"),

			new Asset(typeof(Texture2D), "textures/interface/loading"),

			new Asset(typeof(Texture2D), "textures/interface/speed"),
			new Asset(typeof(Texture2D), "textures/interface/1st"),
			new Asset(typeof(Texture2D), "textures/interface/2nd"),
			new Asset(typeof(Texture2D), "textures/interface/3rd"),
			new Asset(typeof(Texture2D), "textures/interface/4th"),
			new Asset(typeof(Texture2D), "textures/interface/go"),
			new Asset(typeof(Texture2D), "textures/interface/1"),
			new Asset(typeof(Texture2D), "textures/interface/2"),
			new Asset(typeof(Texture2D), "textures/interface/3"),

			new Asset(typeof(SoundEffect), "sound/voice/go"),
			new Asset(typeof(SoundEffect), "sound/voice/1"),
			new Asset(typeof(SoundEffect), "sound/voice/2"),
			new Asset(typeof(SoundEffect), "sound/voice/3"),

			new Asset(typeof(Sound), "sound/lowrev4"),
			new Asset(typeof(Sound), "sound/lowaccfast"),
			new Asset(typeof(Sound), "sound/highacc2"),
			new Asset(typeof(Sound), "sound/highacc3"),
			new Asset(typeof(Sound), "sound/highacc4"),
			new Asset(typeof(Sound), "sound/highacc5"),
			new Asset(typeof(Sound), "sound/medcruise"),

			new Asset(typeof(Model), "models/animations/pose0"),
			new Asset(typeof(Model), "models/animations/left"),
			new Asset(typeof(Model), "models/animations/right"),
			new Asset(typeof(Model), "models/animations/leftstop"),
			new Asset(typeof(Model), "models/animations/rightstop"),
			new Asset(typeof(Model), "models/animations/barhop"),
			new Asset(typeof(Model), "models/animations/barney"),
			new Asset(typeof(Model), "models/animations/fishwrap"),
			new Asset(typeof(Model), "models/animations/splitsx"),
			new Asset(typeof(Model), "models/animations/splits"),
			new Asset(typeof(Model), "models/animations/lazyboy"),
			new Asset(typeof(Model), "models/animations/skurfer"),
			new Asset(typeof(Model), "models/animations/twist"),
			new Asset(typeof(Model), "models/animations/doublecancan2"),
			new Asset(typeof(Model), "models/animations/seatgrab"),
			new Asset(typeof(Model), "models/animations/superman"),
			new Asset(typeof(Model), "models/animations/tailgrab"),
			new Asset(typeof(Model), "models/animations/cliffhanger"),
			new Asset(typeof(Model), "models/animations/saranwrap"),
			new Asset(typeof(Model), "models/animations/saranwrap2"),

			new Asset(typeof(SoundEffect), "sound/voice/argh ! a"),
			new Asset(typeof(SoundEffect), "sound/voice/argh ! b"),
			new Asset(typeof(SoundEffect), "sound/voice/argh ! c"),
			new Asset(typeof(SoundEffect), "sound/voice/argh ! d"),
			new Asset(typeof(SoundEffect), "sound/voice/argh ! e"),
			new Asset(typeof(SoundEffect), "sound/voice/argh ! f"),
			new Asset(typeof(SoundEffect), "sound/voice/argh ! g"),
			new Asset(typeof(SoundEffect), "sound/voice/argh ! h"),

			new Asset(typeof(SoundEffect), "sound/voice/congratulations b"),
			new Asset(typeof(SoundEffect), "sound/voice/gentlemen this is your final lap a"),
			new Asset(typeof(SoundEffect), "sound/voice/gentlemen this is your final lap b"),
			new Asset(typeof(SoundEffect), "sound/voice/gentlemen this is your final lap c"),
			new Asset(typeof(SoundEffect), "sound/voice/you placed 1 a"),
			new Asset(typeof(SoundEffect), "sound/voice/you placed 2 a"),
			new Asset(typeof(SoundEffect), "sound/voice/you placed 3 a"),
			new Asset(typeof(SoundEffect), "sound/voice/you placed 4 a"),
			new Asset(typeof(SoundEffect), "sound/voice/you placed 1 b"),
			new Asset(typeof(SoundEffect), "sound/voice/you placed 2 b"),
			new Asset(typeof(SoundEffect), "sound/voice/you placed 3 b"),
			new Asset(typeof(SoundEffect), "sound/voice/you placed 4 b"),

			new Asset(typeof(Model), "models/bikesandbikers/c_orange_bot"),

			new Asset(typeof(Effect), "dirtbike"),
			new Asset(typeof(Texture2D), "textures/alphamap"),
			new Asset(typeof(Texture2D), "textures/arrow"),
			new Asset(typeof(Model), "models/other/arrow"),
			new Asset(typeof(Effect), "models/arrow_0"),
			new Asset(typeof(Effect), "skybox"),
			new Asset(typeof(Song), "sound/music/motocrosser"),
		};

		/// <summary>
		/// Total entry count; with N entries, Preload returns true at most N times over the
		/// manager's life.
		/// </summary>
		public int NumAssetsToPreload
		{
			get
			{
				return assetsToPreload.Length;
			}
		}

		/// <summary>
		/// Loads at most one asset per call and returns whether it did any work. The counter moves
		/// only after Load returns, so if a load throws, the same entry is tried again on the next
		/// call. Example: with 3 entries, the first three calls load entries 0, 1 and 2 and return
		/// true; every later call loads nothing and returns false.
		/// </summary>
		public bool Preload()
		{
			if (numAssetsPreLoaded < NumAssetsToPreload)
			{
				assetsToPreload[numAssetsPreLoaded].Preload(this);
				numAssetsPreLoaded++;
				return true;
			}
			return false;
		}
	}
}
