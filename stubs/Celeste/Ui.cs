// Stand-in for the game's text, menus, saving and the loader's overworld pickers: only the members the
// mod uses, written from its callers, in the IL shapes its hooks look for. Nothing is drawn.
using System.Text.RegularExpressions;
using Monocle;

namespace Celeste {
    public class Language {
        public Dictionary<string, string> Dialog = new Dictionary<string, string>();
        /// <summary>
        /// Every text counts as displayable in this stub, unlike the game, which checks the
        /// characters against the language's font.
        /// </summary>
        public bool CanDisplay(string text) => true;
    }

    public static class Dialog {
        public static Language Language = new Language();

        /// <summary>Reads Dialog/English.txt of each content folder: "KEY= text", later lines continue it, "#" comments.</summary>
        public static void Load() {
            foreach (string root in Mod.Everest.Content.Roots) {
                string file = System.IO.Path.Combine(root, "Dialog", "English.txt");
                if (!System.IO.File.Exists(file)) continue;
                string key = null;
                foreach (string raw in System.IO.File.ReadAllLines(file)) {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    Match match = Regex.Match(line, @"^(\w+)\s*=(.*)$");
                    if (match.Success) Language.Dialog[key = match.Groups[1].Value] = match.Groups[2].Value.Trim();
                    else if (key != null) Language.Dialog[key] += "{break}" + line;
                }
            }
        }

        public static bool Has(string key, Language language = null) => (language ?? Language).Dialog.ContainsKey(key);
        public static string Get(string key, Language language = null) => (language ?? Language).Dialog.TryGetValue(key, out string text) ? text : "[" + key + "]";
        public static string Clean(string key, Language language = null) => Regex.Replace(Get(key, language).Replace("{break}", "\n"), @"\{[^}]*\}", "");
    }

    public static class GFX {
        public static Atlas Gui = new Atlas("Gui");
    }

    public static class ActiveFont {
        public static PixelFont Font = new PixelFont { Sizes = { new PixelFontSize { Size = 64, LineHeight = 64 } } };
        public static float BaseSize => 64f;
        public static void Draw(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color) { }
    }

    public class FancyText {
        public class Node { }
        public class NewLine : Node { }
        public class NewPage : Node { }
        public class Char : Node {
            public float Scale;
        }

        public class Text {
            public List<Node> Nodes = new List<Node>();
            public PixelFont Font;
            public float BaseSize;
            public void Draw(Vector2 position, Vector2 justify, Vector2 scale, float alpha, int start = 0, int end = int.MaxValue) { }
            public void DrawJustifyPerLine(Vector2 position, Vector2 justify, Vector2 scale, float alpha, int start = 0, int end = int.MaxValue) { }
        }

        private string text;
        private Text group = new Text();
        private int maxLineWidth;
        private int linesPerPage;
        private PixelFontSize size;
        private float currentScale = 1f;
        private float currentPosition;
        private int currentLine;

        private FancyText(string text, int maxLineWidth, int linesPerPage) {
            this.text = text;
            this.maxLineWidth = maxLineWidth;
            this.linesPerPage = linesPerPage < 0 ? int.MaxValue : linesPerPage;
            group.Font = ActiveFont.Font;
            group.BaseSize = ActiveFont.BaseSize;
            size = group.Font.Get(group.BaseSize);
        }

        public static Text Parse(string text, int maxLineWidth, int linesPerPage, float startFade = 1f, Color? defaultColor = null, Language language = null) =>
            new FancyText(text, maxLineWidth, linesPerPage).Parse();

        /// <summary>Words wrap at maxLineWidth; tags in braces: "n" and "break" break the line, "/>>" the page; others are ignored.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Text Parse() {
            foreach (string part in Regex.Split(text, @"(\{[^}]*\}|\s+)")) {
                if (part.Length == 0) continue;
                if (part[0] == '{') {
                    List<string> args = new List<string>();
                    string[] words = part.Substring(1, part.Length - 2).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    string tag = words.Length > 0 ? words[0] : "";
                    for (int i = 1; i < words.Length; i++) args.Add(words[i]);
                    if (tag.Equals("/>>")) {
                        AddNewPage();
                    } else if (tag.Equals("n") || tag.Equals("break")) {
                        AddNewLine();
                    }
                } else if (char.IsWhiteSpace(part[0])) {
                    currentPosition += size.Measure(' ') * currentScale;
                } else {
                    float width = part.Sum(c => size.Measure(c)) * currentScale;
                    if (currentPosition > 0 && currentPosition + width > maxLineWidth) AddNewLine();
                    foreach (char c in part) {
                        group.Nodes.Add(new Char { Scale = currentScale });
                        currentPosition += size.Measure(c) * currentScale;
                    }
                }
            }
            return group;
        }

        private void AddNewLine() {
            if (currentLine + 1 >= linesPerPage) {
                AddNewPage();
                return;
            }
            group.Nodes.Add(new NewLine());
            currentLine++;
            currentPosition = 0;
        }

        private void AddNewPage() {
            group.Nodes.Add(new NewPage());
            currentLine = 0;
            currentPosition = 0;
        }
    }

    /// <summary>Menu input of one frame, set by the host.</summary>
    public static class Input {
        public static bool MenuConfirm, MenuUp, MenuDown;
        public static void Clear() => MenuConfirm = MenuUp = MenuDown = false;
    }

    public class TextMenu : Entity {
        public abstract class Item {
            public Action OnPressed;
        }

        public class Button : Item {
            /// <summary>
            /// The label is dropped in this stub, unlike the game's button, which keeps it as its
            /// shown text.
            /// </summary>
            public Button(string label) { }
            public Button Pressed(Action action) {
                OnPressed = action;
                return this;
            }
        }

        public List<Item> Items = new List<Item>();
        public int Selection;
        public bool Focused = true;
        public bool AutoScroll = true;

        public TextMenu() {
            Tag = Tags.PauseUpdate | Tags.HUD;
        }

        public TextMenu Add(Item item) {
            Items.Add(item);
            return this;
        }

        public override void Update() {
            base.Update();
            if (!Focused || Items.Count == 0) return;
            if (Input.MenuDown) Selection = Math.Min(Items.Count - 1, Selection + 1);
            if (Input.MenuUp) Selection = Math.Max(0, Selection - 1);
            if (Input.MenuConfirm) Items[Selection].OnPressed?.Invoke();
        }
    }

    public class SaveData {
        public static SaveData Instance = new SaveData();
        public string Name = "Madeline";
    }

    public static class UserIO {
        public static bool Saving;
        public static int Saves;
        /// <summary>The stand-in writes no save file; it counts the save and logs it.</summary>
        public static void SaveHandler(bool file, bool settings) {
            Saves++;
            Mod.Logger.Log(Mod.LogLevel.Info, "UserIO", $"Saving (file: {file}, settings: {settings})");
        }
    }

    public class SaveLoadIcon : Entity {
        public static SaveLoadIcon Instance;
        public static bool OnScreen => Instance != null && Instance.shown;
        private bool shown = true;
        private bool hiding;

        /// <summary>
        /// The scene argument is ignored in this stub, so the icon is never added to a scene and
        /// its Update runs only if something else calls it; the game adds the icon to the given
        /// scene.
        /// </summary>
        public static void Show(Scene scene) => Instance = new SaveLoadIcon();
        public static void Hide() {
            if (Instance != null) Instance.hiding = true;
        }
        public override void Update() {
            if (hiding) shown = false;
        }
    }

    public static class RunThread {
        /// <summary>
        /// highPriority is ignored in this stub, unlike the game, which gives such a thread a
        /// higher priority.
        /// </summary>
        public static void Start(Action method, string name, bool highPriority = false) {
            System.Threading.Thread thread = new System.Threading.Thread(() => method()) { Name = name, IsBackground = true };
            thread.Start();
        }
    }
}

namespace Celeste.Mod.UI {
    /// <summary>The new-file slot's starting level-set picker.</summary>
    public class OuiFileSelectSlotLevelSetPicker {
        public string NewGameLevelSet;

        public OuiFileSelectSlotLevelSetPicker(string levelSet) { NewGameLevelSet = levelSet; }

        public void Move(int direction) => changeStartingLevelSet(direction);

        /// <summary>Steps through the areas to the next one of another level set, wrapping.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void changeStartingLevelSet(int direction) {
            int id = OuiHelper_ChapterSelect_LevelSet.IndexOfLevelSet(NewGameLevelSet);
            do {
                id = (id + direction + AreaData.Areas.Count) % AreaData.Areas.Count;
            } while (AreaData.Areas[id].LevelSet == NewGameLevelSet);
            NewGameLevelSet = AreaData.Areas[id].LevelSet;
        }
    }

    /// <summary>The chapter select's switch to the next level set.</summary>
    public class OuiHelper_ChapterSelect_LevelSet {
        public string LevelSet;
        public int Direction = 1;

        public OuiHelper_ChapterSelect_LevelSet(string levelSet) { LevelSet = levelSet; }

        public static int IndexOfLevelSet(string levelSet) => Math.Max(0, AreaData.Areas.FindIndex(area => area.LevelSet == levelSet));

        public IEnumerator Enter() {
            int id = IndexOfLevelSet(LevelSet);
            string startLevelSet = LevelSet;
            AreaData area;
            do {
                id = (id + Direction + AreaData.Areas.Count) % AreaData.Areas.Count;
                area = AreaData.Areas[id];
            } while (!(area.LevelSet != startLevelSet));
            LevelSet = area.LevelSet;
            yield return null;
        }
    }
}
