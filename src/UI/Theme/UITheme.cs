/*
 * Holds the theme as static readonly tokens: colours parsed from HTML hex strings when the class
 * initialises, sprites loaded by name on first read, text sizes with styles, and default values of
 * user settings wrapped in Var so they can be changed at run time. SpriteToken caches its own
 * sprite and loads through FindSprite, which keeps a name-to-sprite dictionary shared by every
 * token. Nested Colors, Icons and SceneColors expose some tokens again under other names; they
 * hold references to the same objects, so changing a token's color or value shows through every
 * alias.
 */
using System.Collections.Generic;
using UnityEngine;

// The app's theme: colour tokens, icon sprites (Resources/Images/Theme/<name>), text sizes and the defaults of the
// user settings (VariableGroup.CreateUserSettingInstance).
public static class UITheme
{
	/// <summary>
	/// A class around a Color, so every holder of a token shares one mutable colour.
	/// </summary>
	public class ColorToken
	{
		public Color color;
		/// <summary>
		/// ColorUtility reads HTML strings such as #RRGGBB; an extra digit pair sets alpha, so the
		/// 80 that circle_help_lines adds to help_lines' digits gives 128/255, about half opaque.
		/// </summary>
		public ColorToken(string hex) { ColorUtility.TryParseHtmlString(hex, out color); }
	}

	public class SpriteToken
	{
		public readonly string name;
		Sprite cached;
		public SpriteToken(string name) { this.name = name; }
		/// <summary>
		/// Loads lazily and keeps the result; if FindSprite returns null, cached stays null and the
		/// next read tries again.
		/// </summary>
		public Sprite sprite { get { return cached ?? (cached = FindSprite(name)); } }
	}

	/// <summary>
	/// A font size with a FontStyle, which is Normal when not given, as for text_b1 and text_b2;
	/// both are plain fields callers can overwrite.
	/// </summary>
	public class TextToken
	{
		public int size;
		public FontStyle style;
		public TextToken(int size, FontStyle style = FontStyle.Normal) { this.size = size; this.style = style; }
	}

	/// <summary>
	/// Puts a setting's default in a class so its value is shared and can be overwritten through
	/// any reference.
	/// </summary>
	public class Var<T>
	{
		public T value;
		public Var(T value) { this.value = value; }
	}

	public class SceneColors
	{
		/// <summary>
		/// Starts from the static tokens, so a new SceneColors points at the same ColorToken
		/// objects until a field is reassigned.
		/// </summary>
		public ColorToken element_selected = UITheme.element_selected;
		public ColorToken scene_widgets = UITheme.scene_widgets;
	}

	public class ThemeModel
	{
		public SceneColors scene_colors = new SceneColors();
	}

	// Colours
	public static readonly ColorToken help_lines = new ColorToken("#00A2E8");
	public static readonly ColorToken circle_help_lines = new ColorToken("#00A2E880");
	public static readonly ColorToken element_selected = new ColorToken("#FF8C00");
	public static readonly ColorToken error_color = new ColorToken("#E53935");
	public static readonly ColorToken wall_height_indicator = new ColorToken("#4CAF50");
	public static readonly ColorToken text_color = new ColorToken("#333333");
	public static readonly ColorToken panel_text = new ColorToken("#444444");
	public static readonly ColorToken active_color = new ColorToken("#1E88E5");
	public static readonly ColorToken inactive_color = new ColorToken("#9E9E9E");
	public static readonly ColorToken toolbar_bg_color = new ColorToken("#263238");
	public static readonly ColorToken toolbar_text_color = new ColorToken("#FFFFFF");
	public static readonly ColorToken btn_bg_normal_color = new ColorToken("#FFFFFF");
	public static readonly ColorToken btn_bg_focus_color = new ColorToken("#E3F2FD");
	public static readonly ColorToken btn_bg_disabled_color = new ColorToken("#EEEEEE");
	public static readonly ColorToken sub_nav_bg = new ColorToken("#37474F");
	public static readonly ColorToken sub_nav_bg_hover = new ColorToken("#455A64");
	public static readonly ColorToken sub_nav_bg_focus = new ColorToken("#1E88E5");
	public static readonly ColorToken sub_nav_bg_disabled = new ColorToken("#37474F80");
	public static readonly ColorToken sub_nav_text = new ColorToken("#ECEFF1");
	public static readonly ColorToken sub_nav_text_hover = new ColorToken("#FFFFFF");
	public static readonly ColorToken sub_nav_text_focus = new ColorToken("#FFFFFF");
	public static readonly ColorToken sub_nav_text_disabled = new ColorToken("#90A4AE");
	public static readonly ColorToken sub_nav_icon = new ColorToken("#ECEFF1");
	public static readonly ColorToken sub_nav_icon_hover = new ColorToken("#FFFFFF");
	public static readonly ColorToken sub_nav_icon_focus = new ColorToken("#FFFFFF");
	public static readonly ColorToken sub_nav_icon_disabled = new ColorToken("#90A4AE");
	public static readonly ColorToken thumbnail_bg = new ColorToken("#F5F5F5");
	public static readonly ColorToken thumbnail_bg_hover = new ColorToken("#E0E0E0");
	public static readonly ColorToken thumbnail_bg_focus = new ColorToken("#BBDEFB");
	public static readonly ColorToken thumbnail_bg_disabled = new ColorToken("#FAFAFA");
	public static readonly ColorToken icon_normal_color = new ColorToken("#546E7A");
	public static readonly ColorToken icon_hover_color = new ColorToken("#263238");
	public static readonly ColorToken icon_disable_color = new ColorToken("#B0BEC5");
	public static readonly ColorToken modal_top_bg = new ColorToken("#263238");
	public static readonly ColorToken modal_top_text = new ColorToken("#FFFFFF");
	public static readonly ColorToken field_text_disabled = new ColorToken("#9E9E9E");
	public static readonly ColorToken scene_widgets = new ColorToken("#00A2E8");

	public static class Colors
	{
		/// <summary>
		/// Read-only properties that return the same token objects as UITheme's fields.
		/// </summary>
		public static ColorToken scene_widgets { get { return UITheme.scene_widgets; } }
		public static ColorToken error_color { get { return UITheme.error_color; } }
	}

	/// <summary>
	/// Has to stay below element_selected and scene_widgets: static fields initialise in textual
	/// order, and a ThemeModel built earlier would copy null references.
	/// </summary>
	public static readonly ThemeModel model = new ThemeModel();

	// Text styles
	public static readonly TextToken text_h1 = new TextToken(24, FontStyle.Bold);
	public static readonly TextToken text_h2 = new TextToken(20, FontStyle.Bold);
	public static readonly TextToken text_h3 = new TextToken(16, FontStyle.Bold);
	public static readonly TextToken text_b1 = new TextToken(16);
	public static readonly TextToken text_b2 = new TextToken(14);

	// Sprites
	public static readonly SpriteToken image = new SpriteToken("image");
	public static readonly SpriteToken advancedsettings = new SpriteToken("advancedsettings");
	public static readonly SpriteToken bathroom = new SpriteToken("bathroom");
	public static readonly SpriteToken bed2 = new SpriteToken("bed2");
	public static readonly SpriteToken electricals = new SpriteToken("electricals");
	public static readonly SpriteToken other = new SpriteToken("other");
	public static readonly SpriteToken fridge = new SpriteToken("fridge");
	public static readonly SpriteToken sofa = new SpriteToken("sofa");
	public static readonly SpriteToken made = new SpriteToken("made");
	public static readonly SpriteToken columns = new SpriteToken("columns");
	public static readonly SpriteToken stairs = new SpriteToken("stairs");
	public static readonly SpriteToken door = new SpriteToken("door");
	public static readonly SpriteToken window = new SpriteToken("window");
	public static readonly SpriteToken preview = new SpriteToken("preview");
	public static readonly SpriteToken metric = new SpriteToken("metric");
	public static readonly SpriteToken imperial = new SpriteToken("imperial");
	public static readonly SpriteToken roomlabel = new SpriteToken("roomlabel");
	public static readonly SpriteToken dimensions = new SpriteToken("dimensions");
	public static readonly SpriteToken scrollmenuup = new SpriteToken("scrollmenuup");
	public static readonly SpriteToken scrollmenudown = new SpriteToken("scrollmenudown");
	public static readonly SpriteToken multiplayer_joined = new SpriteToken("multiplayer_joined");
	public static readonly SpriteToken multiplayer_left = new SpriteToken("multiplayer_left");
	public static readonly SpriteToken newIcon = new SpriteToken("newIcon");
	public static readonly SpriteToken open = new SpriteToken("open");
	public static readonly SpriteToken save = new SpriteToken("save");
	public static readonly SpriteToken export = new SpriteToken("export");
	public static readonly SpriteToken icon_edit = new SpriteToken("icon_edit");
	public static readonly SpriteToken icon_add = new SpriteToken("icon_add");
	public static readonly SpriteToken updated = new SpriteToken("updated");
	public static readonly SpriteToken minimise = new SpriteToken("minimise");
	public static readonly SpriteToken maximise = new SpriteToken("maximise");
	public static readonly SpriteToken close_icon_small = new SpriteToken("close_icon_small");

	public static class Icons
	{
		public static readonly SpriteToken expand = new SpriteToken("expand");
		public static readonly SpriteToken shrink = new SpriteToken("shrink");
		/// <summary>
		/// Shares the token object with UITheme.minimise, so both names use one cached sprite.
		/// </summary>
		public static readonly SpriteToken minimise = UITheme.minimise;
		public static readonly SpriteToken maximise = UITheme.maximise;
		public static readonly SpriteToken addfloor = new SpriteToken("addfloor");
		public static readonly SpriteToken manage_floors = new SpriteToken("manage_floors");
		public static readonly SpriteToken preview = UITheme.preview;
		public static readonly SpriteToken area_mode = new SpriteToken("area_mode");
		public static readonly SpriteToken sketch = new SpriteToken("sketch");
		public static readonly SpriteToken aerialview = new SpriteToken("aerialview");
		public static readonly SpriteToken walkmode = new SpriteToken("walkmode");
		public static readonly SpriteToken vr = new SpriteToken("vr");
	}

	// Defaults of the user settings
	public static readonly Var<float> GRAPHICS_QUALITY_VAR_KEY = new Var<float>(3);
	public static readonly Var<float> AERIAL_CAMERA_HEIGHT_SCALE_VAR_KEY = new Var<float>(1f);
	public static readonly Var<float> CUT_WALL_HEIGHT_VAR_KEY = new Var<float>(1f);
	public static readonly Var<float> MIN_SIGNIFICANT_ROOM_AREA_VAR_KEY = new Var<float>(1f);
	public static readonly Var<float> VR_WALK_SPD_FWD_VAR_KEY = new Var<float>(1f);
	public static readonly Var<float> VR_WALK_GO_TRIGGER_TIME_VAR_KEY = new Var<float>(1f);
	public static readonly Var<float> VR_WALK_STOP_TRIGGER_TIME_VAR_KEY = new Var<float>(0.5f);
	public static readonly Var<float> VR_CHAR_HEIGHT_VAR_KEY = new Var<float>(1.6f);
	public static readonly Var<float> WALK_SPD_FORWARD_VAR_KEY = new Var<float>(2f);
	public static readonly Var<float> WALK_SPD_BACKWARD_VAR_KEY = new Var<float>(1.5f);
	public static readonly Var<float> STRAFE_SPD_VAR_KEY = new Var<float>(1.5f);
	public static readonly Var<float> HEAD_HEIGHT_VAR_KEY = new Var<float>(1.6f);
	public static readonly Var<float> CAMERA_DEFAULT_ANGLE_VAR_KEY = new Var<float>(60f);   // the camera view angle (30 to 120 in the panel)
	public static readonly Var<float> ANGLE_TURN_SPD_VAR_KEY = new Var<float>(45f);
	public static readonly Var<float> DOWNLIGHT_BRIGHTNESS_VAR_KEY = new Var<float>(1f);
	public static readonly Var<float> SUNLIGHT_BRIGHTNESS_VAR_KEY = new Var<float>(1f);
	public static readonly Var<float> AMBIENT_BRIGHTNESS_VAR_KEY = new Var<float>(1f);
	public static readonly Var<float> MOUSE_SPD_WHEEL_VAR_KEY = new Var<float>(1f);
	public static readonly Var<float> CAMERA_ANGLE_LEVEL_VAR_KEY = new Var<float>(0f);
	public static readonly Var<bool> ALLOW_CAMERA_AUTO_LEVEL = new Var<bool>(true);
	public static readonly Var<float> CAMERA_AUTO_LEVEL_TIME_VAR_KEY = new Var<float>(3f);
	public static readonly Var<float> INDOOR_WALL_THICKNESS_VAR_KEY = new Var<float>(0.1f);
	public static readonly Var<float> OUTDOOR_WALL_THICKNESS_VAR_KEY = new Var<float>(0.2f);
	public static readonly Var<int> SHOWN_ENVIRONMENT_VAR_KEY = new Var<int>(0);
	public static readonly Var<int> SHOWN_UNITMEASUREMENT_VAR_KEY = new Var<int>(0);
	public static readonly Var<int> SHOWN_DECIMALPLACES_VAR_KEY = new Var<int>(2);
	public static readonly Var<int> SHOWN_ASPECTRATIO_VAR_KEY = new Var<int>(0);
	public static readonly Var<float> DIMENSION_VISIBILITY_THRESHOLD_KEY = new Var<float>(0.1f);

	/// <summary>
	/// Keyed by name, so every caller of one name gets a single loaded sprite, whichever token or
	/// direct call asked first.
	/// </summary>
	static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

	public static Sprite FindSprite(string name)
	{
		// Null or empty names return null without touching the dictionary, which can't take a null
		// key.
		if (string.IsNullOrEmpty(name))
			return null;
		Sprite sprite;
		// A stored null (nothing found) or a destroyed sprite, for which Unity's == null is also
		// true, triggers a fresh Resources.Load, so a missing asset is looked up again on each
		// call.
		if (!sprites.TryGetValue(name, out sprite) || sprite == null)
		{
			// Paths are relative to a Resources folder: the name save loads Images/Theme/save.
			sprite = Resources.Load<Sprite>("Images/Theme/" + name);
			sprites[name] = sprite;
		}
		return sprite;
	}
}
