// Stand-in for the game (StardewValley): the drawing, input and UI part of Game1 (device, sprite batch, fonts, textures, viewports, mouse, fades, dialogue boxes).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley.Menus;

namespace StardewValley;

public partial class Game1
{
    public const int pixelZoom = 4;
    public const int tileSize = 64;

    private static Game? graphicsGame;
    private static int uiModeDepth;

    public static GraphicsDeviceManager graphics = null!;
    public static SpriteBatch spriteBatch = null!;
    public static SpriteFont smallFont = null!;
    public static SpriteFont dialogueFont = null!;
    public static SpriteFont tinyFont = null!;
    public static Texture2D mouseCursors = null!;
    public static Texture2D menuTexture = null!;
    public static Texture2D staminaRect = null!;
    public static Texture2D fadeToBlackRect = null!;
    public static LocalizedContentManager content = new();
    public static Options options = new();
    public static InputState input = new();
    public static KeyboardDispatcher keyboardDispatcher = new();
    public static KeyboardState oldKBState;
    public static MouseState oldMouseState;
    public static ChatBox? chatBox = new();
    public static IClickableMenu? overlayMenu;

    /// <summary>The world's view in pixels (what the world draw shows).</summary>
    public static xTile.Dimensions.Rectangle viewport = new(0, 0, 1280, 720);

    /// <summary>The screen as the UI sees it (the UI scale is 1, so it is the same size as the viewport).</summary>
    public static xTile.Dimensions.Rectangle uiViewport = new(0, 0, 1280, 720);

    public static Color textColor = new(48, 32, 24);

    /// <summary>The world tile under the cursor.</summary>
    public static Vector2 currentCursorTile
    {
        get
        {
            Point mouse = getMousePosition();
            return new Vector2((mouse.X + viewport.X) / tileSize, (mouse.Y + viewport.Y) / tileSize);
        }
    }

    /// <summary>The cursor over the world is the gift cursor: it is over a character that would take the held object.</summary>
    public static bool giftCursor;

    public static bool globalFade;
    public static bool viewportFreeze;
    public static bool displayHUD = true;
    public static bool displayFarmer = true;
    public static bool dialogueUp;
    public static float mouseCursorTransparency = 1f;

    public static bool IsHudDrawn => displayHUD && !globalFade;

    /// <summary>
    /// Creates the graphics device (on the calling thread, which becomes the game thread), the sprite batch, the fonts
    /// and the game's textures, and sizes the viewports to the back buffer. The host calls this once before anything draws.
    /// </summary>
    public static void InitializeGraphics()
    {
        if (graphics is not null)
            return;

        graphicsGame = new Game();
        var manager = new GraphicsDeviceManager(graphicsGame)
        {
            PreferredBackBufferWidth = 1280,
            PreferredBackBufferHeight = 720,
        };
        ((IGraphicsDeviceManager)manager).CreateDevice();
        graphics = manager;
        GraphicsDevice device = manager.GraphicsDevice;

        spriteBatch = new SpriteBatch(device);
        smallFont = BuildBlankFont(device, glyphWidth: 14, glyphHeight: 26, lineSpacing: 28);
        dialogueFont = BuildBlankFont(device, glyphWidth: 20, glyphHeight: 38, lineSpacing: 40);
        tinyFont = BuildBlankFont(device, glyphWidth: 8, glyphHeight: 16, lineSpacing: 18);
        mouseCursors = content.Load<Texture2D>("LooseSprites\\Cursors");
        menuTexture = content.Load<Texture2D>("Maps\\MenuTiles");
        staminaRect = new Texture2D(device, 1, 1);
        staminaRect.SetData(new[] { Color.White });
        fadeToBlackRect = new Texture2D(device, 1, 1);
        fadeToBlackRect.SetData(new[] { Color.White });

        int width = device.PresentationParameters.BackBufferWidth;
        int height = device.PresentationParameters.BackBufferHeight;
        viewport = new xTile.Dimensions.Rectangle(viewport.X, viewport.Y, width, height);
        uiViewport = new xTile.Dimensions.Rectangle(0, 0, width, height);
    }

    /// <summary>A font over a blank texture with one glyph cell for every printable ASCII character, so text measures and draws as blanks.</summary>
    private static SpriteFont BuildBlankFont(GraphicsDevice device, int glyphWidth, int glyphHeight, int lineSpacing)
    {
        const int first = 32;
        const int last = 126;
        const int perRow = 16;
        int count = last - first + 1;
        int rows = (count + perRow - 1) / perRow;
        var texture = new Texture2D(device, perRow * glyphWidth, rows * glyphHeight);
        var glyphBounds = new List<Rectangle>(count);
        var cropping = new List<Rectangle>(count);
        var characters = new List<char>(count);
        var kerning = new List<Vector3>(count);
        for (int i = 0; i < count; i++)
        {
            glyphBounds.Add(new Rectangle(i % perRow * glyphWidth, i / perRow * glyphHeight, glyphWidth, glyphHeight));
            cropping.Add(new Rectangle(0, 0, glyphWidth, glyphHeight));
            characters.Add((char)(first + i));
            kerning.Add(new Vector3(0, glyphWidth, 0));
        }

        return new SpriteFont(texture, glyphBounds, cropping, characters, lineSpacing, 0f, kerning, '?');
    }

    /// <summary>The cursor in UI pixels.</summary>
    public static Point getMousePosition(bool readInputActual = false)
    {
        MouseState mouse = input.GetMouseState();
        return new Point(mouse.X, mouse.Y);
    }

    public static int getMouseX() => getMousePosition().X;

    public static int getMouseY() => getMousePosition().Y;

    public static int getOldMouseX() => oldMouseState.X;

    public static int getOldMouseY() => oldMouseState.Y;

    /// <summary>Moves the cursor to a screen pixel (the position read now and as last frame's).</summary>
    public static void setMousePositionRaw(int x, int y)
    {
        input.SetMousePosition(x, y);
        oldMouseState = input.GetMouseState();
    }

    public static bool isOneOfTheseKeysDown(KeyboardState state, params InputButton[] keys)
    {
        foreach (InputButton button in keys)
        {
            if (button.key != Keys.None && state.IsKeyDown(button.key))
                return true;
        }

        return false;
    }

    /// <summary>Enters UI drawing mode. The UI scale is 1, so coordinates stay as they are.</summary>
    public static void PushUIMode()
    {
        uiModeDepth++;
    }

    public static void PopUIMode()
    {
        if (uiModeDepth > 0)
            uiModeDepth--;
    }

    /// <summary>Restarts the batch for drawing world sprites from inside a UI draw.</summary>
    public static void StartWorldDrawInUI(SpriteBatch b)
    {
        b.End();
        PopUIMode();
        b.Begin(SpriteSortMode.FrontToBack, BlendState.AlphaBlend, SamplerState.PointClamp);
    }

    /// <summary>Ends the world sprites drawn inside a UI draw and returns the batch to UI drawing.</summary>
    public static void EndWorldDrawInUI(SpriteBatch b)
    {
        b.End();
        PushUIMode();
        b.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
    }

    /// <summary>A world pixel position as a position on the screen.</summary>
    public static Vector2 GlobalToLocal(xTile.Dimensions.Rectangle viewport, Vector2 globalPosition)
    {
        return new Vector2(globalPosition.X - viewport.X, globalPosition.Y - viewport.Y);
    }

    /// <summary>Moves the world view by some pixels, kept inside the current location's map.</summary>
    public static void panScreen(int x, int y)
    {
        viewport.X += x;
        viewport.Y += y;
        xTile.Map? map = currentLocation?.Map;
        if (map is null || map.Layers.Count == 0)
            return;

        int mapWidth = map.Layers[0].LayerWidth * tileSize;
        int mapHeight = map.Layers[0].LayerHeight * tileSize;
        viewport.X = mapWidth <= viewport.Width ? (mapWidth - viewport.Width) / 2 : Math.Clamp(viewport.X, 0, mapWidth - viewport.Width);
        viewport.Y = mapHeight <= viewport.Height ? (mapHeight - viewport.Height) / 2 : Math.Clamp(viewport.Y, 0, mapHeight - viewport.Height);
    }

    /// <summary>Wraps text at spaces (and inside words longer than the width) so no line measures wider than the width.</summary>
    public static string parseText(string text, SpriteFont? whichFont = null, int width = -1)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        // With no font or width, the text is wrapped for the dialogue box.
        whichFont ??= dialogueFont;
        if (width < 0)
            width = uiViewport.Width - 128;

        var result = new System.Text.StringBuilder();
        foreach (string paragraph in text.Replace("\r", "").Split('\n'))
        {
            if (result.Length > 0)
                result.Append('\n');

            string line = "";
            foreach (string word in paragraph.Split(' '))
            {
                string candidate = line.Length == 0 ? word : line + " " + word;
                if (whichFont.MeasureString(candidate).X <= width || line.Length == 0 && word.Length <= 1)
                {
                    line = candidate;
                    continue;
                }

                if (line.Length > 0)
                {
                    result.Append(line).Append('\n');
                    line = "";
                }

                string rest = word;
                while (rest.Length > 1 && whichFont.MeasureString(rest).X > width)
                {
                    int take = rest.Length - 1;
                    while (take > 1 && whichFont.MeasureString(rest[..take]).X > width)
                        take--;
                    result.Append(rest[..take]).Append('\n');
                    rest = rest[take..];
                }

                line = rest;
            }

            result.Append(line);
        }

        return result.ToString();
    }

    /// <summary>The source rectangle of a tile of a sheet laid out in rows of tiles.</summary>
    public static Rectangle getSourceRectForStandardTileSheet(Texture2D tileSheet, int tilePosition, int width = 16, int height = 16)
    {
        int perRow = Math.Max(1, tileSheet.Width / width);
        return new Rectangle(tilePosition % perRow * width, tilePosition / perRow * height, width, height);
    }

    /// <summary>Closes the open menu.</summary>
    public static void exitActiveMenu()
    {
        activeClickableMenu = null;
    }

    public static bool IsFading() => globalFade;

    /// <summary>Fades the screen from black to clear. The stand-in's fade finishes at once, then runs the callback.</summary>
    public static void globalFadeToClear(Action? afterFade = null, float fadeSpeed = 0.02f)
    {
        globalFade = false;
        afterFade?.Invoke();
    }

    /// <summary>Opens a dialogue box with a character's line.</summary>
    public static void DrawDialogue(Dialogue dialogue)
    {
        activeClickableMenu = new DialogueBox(dialogue);
        dialogueUp = true;
    }

    /// <summary>Opens a dialogue box for a character's current dialogue.</summary>
    public static void drawDialogue(NPC speaker)
    {
        activeClickableMenu = new DialogueBox(speaker);
        dialogueUp = true;
    }

    /// <summary>Opens a dialogue box with a plain message.</summary>
    public static void drawObjectDialogue(string dialogue)
    {
        activeClickableMenu = new DialogueBox(dialogue);
        dialogueUp = true;
    }

    /// <summary>Draws the HUD: the on-screen menus, then the HUD messages from the newest up.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void drawHUD()
    {
        if (!displayHUD)
            return;

        foreach (IClickableMenu menu in onScreenMenus.ToList())
            menu.draw(spriteBatch);

        int heightUsed = 0;
        for (int i = hudMessages.Count - 1; i >= 0; i--)
            hudMessages[i].draw(spriteBatch, i, ref heightUsed);
    }
}
