/*
 * Builds and manages a demonstration UI through the UiKit runtime. One owned scope holds a main
 * custom window, two layer probe windows, top-bar buttons, a settings tab, two blocks on the
 * game's own settings pages, a scoreboard column and, when a tech tree is found, a rules
 * civilization. Show, Hide, Toggle, Rebuild and OnSceneLoaded drive it, and _requested records
 * whether the demo is wanted so a later scene load can recreate it. Build fills the scope and the
 * window list, SetVisible walks that list, and DestroyScope resets every field before disposing
 * the scope, so any teardown leaves the controller ready for the next Build.
 */
using System;
using System.Collections.Generic;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using MelsaNex.UiKit.Custom;
using MelsaNex.UiKit.Native;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit;

// The demo only exercises the public API. It owns a full scope, so reload/unload cleans
// it even when the user never opens the native close button.
internal sealed class DemoController
{
    /// <summary>
    /// Scope id passed to CreateScope; every build reuses this same id.
    /// </summary>
    private const string DemoScopeId = "melsanex.uikit.demo";
    private readonly UiKitRuntime _runtime;
    /// <summary>
    /// Owns everything the demo creates; null whenever nothing is built.
    /// </summary>
    private UiScope _scope;
    private UiWindow _main;
    /// <summary>
    /// Handle to the demo scoreboard column; RefreshDemoScoreboard does nothing while it is null or
    /// disposed.
    /// </summary>
    private ScoreboardColumnHandle _scoreboard;
    /// <summary>
    /// Whether the demo should exist: Request, Show and Rebuild set it, Hide, Close and Dispose
    /// clear it, and OnSceneLoaded only acts while it is set.
    /// </summary>
    private bool _requested;
    /// <summary>
    /// Last visibility applied through SetVisible; Build sets it true and DestroyScope sets it
    /// false.
    /// </summary>
    private bool _visible;
    /// <summary>
    /// Guards Build against running twice; any caller that wants a fresh build must run
    /// DestroyScope first to clear it.
    /// </summary>
    private bool _built;
    /// <summary>
    /// Windows of the current build, main first and then the probes, so SetVisible can show or hide
    /// them together; cleared on every build and teardown.
    /// </summary>
    private readonly List<UiWindow> _windows = new();

    public DemoController(UiKitRuntime runtime)
    {
        _runtime = runtime;
    }

    /// <summary>
    /// A main window whose handle has died reads as hidden, so Toggle then calls Show, which
    /// rebuilds.
    /// </summary>
    public bool IsVisible => _visible && _built && _main != null && _main.IsAlive;

    /// <summary>
    /// Arms the demo without building; the build happens on the next OnSceneLoaded that finds a
    /// game top bar.
    /// </summary>
    public void Request()
    {
        _requested = true;
    }

    /// <summary>
    /// Rebuilds when there is no usable main window; otherwise it only shows the existing windows
    /// again.
    /// </summary>
    public void Show()
    {
        _requested = true;
        if (!_built || _scope == null || _main == null || !_main.IsAlive)
        {
            // A crashed/stale client is normal after a scene change. Rebuild instead of toggling a
            // dead handle.
            DestroyScope();
            // DestroyScope comes first because Build returns immediately while _built is still
            // true; the teardown clears that flag and disposes any stale scope.
            Build();
            return;
        }

        SetVisible(true);
    }

    /// <summary>
    /// Clearing the request stops the next scene load from rebuilding; the scope stays alive so a
    /// later Show only unhides the windows.
    /// </summary>
    public void Hide()
    {
        _requested = false;
        SetVisible(false);
    }

    public void Toggle()
    {
        if (IsVisible)
        {
            Hide();
            return;
        }

        Show();
    }

    /// <summary>
    /// Always tears down and builds anew, even while the current windows are alive; the main
    /// window's Rebuild button calls this.
    /// </summary>
    public void Rebuild()
    {
        _requested = true;
        DestroyScope();
        Build();
    }

    /// <summary>
    /// Scene hook: it does nothing unless the demo was requested, and it reuses a surviving main
    /// window where it can.
    /// </summary>
    public void OnSceneLoaded()
    {
        if (!_requested)
        {
            return;
        }

        try
        {
            if (GameUi.FindActiveBar() == null)
            {
                // Do not leave a visible window without its own top-bar button. The request remains
                // armed for the first match/lobby scene that provides a bar.
                UiLog.Info("demo is enabled and will be created after a scene with the game UI loads");
                return;
            }

            // Layers are refreshed for the new scene before the windows are reused or rebuilt.
            _runtime.Layers.Refresh();
            if (_built && _main != null && _main.IsAlive)
            {
                // A live main window means the scope outlived the scene, so only the scoreboard is
                // recomputed, because its values come from the islands of the loaded scene.
                RefreshDemoScoreboard();
                return;
            }

            // Any stale scope is disposed first, because Build returns early while _built is still
            // set.
            DestroyScope();
            Build();
        }
        catch (Exception e)
        {
            // The exception is logged and not rethrown, so a demo failure stays inside this hook.
            UiLog.Error("demo scene hook failed: " + e);
        }
    }

    public void Dispose()
    {
        // Clearing the request stops any later OnSceneLoaded from building again.
        _requested = false;
        DestroyScope();
    }

    /// <summary>
    /// Creates the scope and all demo content; it returns at once while _built is set.
    /// </summary>
    private void Build()
    {
        if (_built)
        {
            return;
        }

        try
        {
            _runtime.Layers.Refresh();
            UiScope scope = _runtime.CreateScope(DemoScopeId);
            if (scope == null)
            {
                UiLog.Error("demo could not create its UiKit scope");
                return;
            }

            // State is set before BuildMain and the other helpers run, because they read _scope
            // and return early when it is null.
            _scope = scope;
            _built = true;
            _visible = true;
            _windows.Clear();

            BuildMain();

            // Runtime proof for order, toggling and Get().
            scope.WhenReady(ui =>
            {
                // Runs when the scope reports ready; it adds a plain icon button and two ordered
                // buttons (orders 5 and 15), then checks that Get finds the second one by its id.
                UiLog.Info("demo: the startup registration point fired");
                ui.Native.TopBar.AddIconButton("hammer", "UiKit demo", Toggle);

                bool interactable = true;
                // Declared before Add so the click lambda can capture the handle Add returns; the
                // null-conditional covers a click while the handle is still null.
                TopBarButtonHandle toggleInteractable = null;
                toggleInteractable = ui.Native.TopBar.Add(new TopBarButtonSpec
                {
                    Id = "uikit.demo.interactable",
                    IconName = "hammer",
                    Tooltip = "UiKit order 5; click toggles interactable",
                    Order = 5,
                    OnClick = () =>
                    {
                        // Flips the captured local, so the first click disables the button, the
                        // second enables it, and so on.
                        interactable = !interactable;
                        toggleInteractable?.SetInteractable(interactable);
                    }
                });
                ui.Native.TopBar.Add(new TopBarButtonSpec
                {
                    Id = "uikit.demo.order",
                    IconName = "hammer",
                    Tooltip = "UiKit order 15",
                    Order = 15,
                    OnClick = Toggle
                });
                // A null lookup is only logged; the demo continues either way.
                if (ui.Native.TopBar.Get("uikit.demo.order") == null)
                {
                    UiLog.Warn("demo: TopBar.Get did not return the ordered button");
                }
            });

            // Settings and native content are added after BuildMain, so the main window is first
            // in _windows.
            BuildDemoSettings();
            BuildNativeDemo(scope);

            // Layer placement uses real game bands: HUD sits behind popups, BehindGame sits behind most
            // gameplay UI.
            BuildProbe(
                Layer.Game,
                "This window is on Layer.Game. It should sit in the HUD band, below the game's popups.",
                new Vector2(700f, 80f),
                OrnamentStyle.BorderWithTwoCorners);

            // Both probes are added to _windows, so SetVisible shows and hides them along with the
            // main window.
            BuildProbe(
                Layer.BehindGame,
                "This window is on Layer.BehindGame. The game's own UI should draw over it.",
                new Vector2(760f, 300f),
                OrnamentStyle.None);

            UiLog.Info("demo windows created; use Rebuild inside the demo after the game's UI has loaded to re-scan native skins");
        }
        catch (Exception e)
        {
            // Any failure logs and tears everything down, leaving _built false so the next Show or
            // scene load retries.
            UiLog.Error("demo build failed: " + e);
            DestroyScope();
        }
    }

    /// <summary>
    /// Builds the main window into _main; its close button goes through Close, which removes the
    /// whole demo instead of only hiding it.
    /// </summary>
    private void BuildMain()
    {
        UiScope scope = _scope;
        if (scope == null)
        {
            return;
        }

        // Shared by every control callback below; it stays null if Text returns null, which is why
        // each callback checks it.
        UiText status = null;
        _main = scope.Custom.Window(w =>
        {
            w.Title("UiKit demo")
                .Size(620f, 640f)
                .Position(80f, 80f)
                .Draggable(true)
                .Fullscreenable(true)
                .FullscreenButton(true)
                .Closable(true)
                .Ornament(OrnamentStyle.Border);

            // Close clears the request and disposes the scope, so the next scene load does not
            // bring the demo back.
            w.OnClose(Close);

            UiScroll scroll = w.Body.Scroll(body =>
            {
                body.Paragraph(
                    "This is the library's built-in smoke test. It uses the same public API as a mod. The widgets below are native clones when their game templates are available, otherwise managed fallbacks. Use Rebuild after entering a match to re-scan the native templates.");
                body.Text($"Template policy: {_runtime.Options.Templates}");
                status = body.Text("Ready.");
                status?.Color(new Color(0.95f, 0.83f, 0.55f, 1f));

                body.Separator(3f);
                body.Text("Buttons");
                body.Row(row =>
                {
                    row.Button("Click me", () =>
                    {
                        if (status != null)
                        {
                            status.Value = "Text button clicked.";
                        }
                    });
                    // The disabled button has no click handler and is made non-interactable
                    // straight away.
                    row.Button("Disabled")?.Interactable(false);
                    row.IconButton("hammer", () =>
                    {
                        if (status != null)
                        {
                            status.Value = "Icon button clicked.";
                        }
                    }, "UiKit demo icon button");

                    // The sprite-based buttons are added only when the theme resolves the icon.
                    Sprite demoIcon = _runtime.Theme.Icon("hammer");
                    if (demoIcon != null)
                    {
                        row.IconButton(demoIcon, () =>
                        {
                            if (status != null)
                            {
                                status.Value = "Sprite icon button clicked.";
                            }
                        }, "UiKit demo sprite icon");
                        row.Button("Sprite icon", () =>
                        {
                            if (status != null)
                            {
                                status.Value = "Button sprite icon clicked.";
                            }
                        })?.Icon(demoIcon);
                    }
                })?.Spacing(10f, 0f);

                body.Text("Toggle, slider and dropdown");
                body.Toggle("Toggle me", true, value =>
                {
                    if (status != null)
                    {
                        status.Value = "Toggle: " + value;
                    }
                });
                body.Slider(0f, 100f, 50f, value =>
                {
                    if (status != null)
                    {
                        status.Value = "Slider: " + value.ToString("0");
                    }
                })?.Format("0");
                body.Dropdown(new[] { "First option", "Second option", "Third option" }, 0, index =>
                {
                    if (status != null)
                    {
                        status.Value = "Dropdown index: " + index;
                    }
                });

                body.Text("Grid");
                // Three columns of 90 by 32 cells; six buttons fill two rows, and the grid is
                // given a height of 72.
                body.Grid(3, 90f, 32f, grid =>
                {
                    for (int i = 0; i < 6; i++)
                    {
                        // Each lambda gets its own copy of the index; capturing the shared
                        // for-loop variable would make every button report 6.
                        int number = i;
                        grid.Button(number.ToString(), () =>
                        {
                            if (status != null)
                            {
                                status.Value = "Grid button " + number;
                            }
                        });
                    }
                }).Height(72f);

                body.Text("Flexible grid");
                // This overload sets no column count or cell size, and 48 is set as its height.
                body.Grid(grid =>
                {
                    for (int i = 0; i < 4; i++)
                    {
                        int number = i;
                        grid.Button("Auto " + number, () =>
                        {
                            if (status != null)
                            {
                                status.Value = "Flexible grid button " + number;
                            }
                        });
                    }
                })?.Height(48f).Spacing(10f, 4f);

                body.Text("Image pointer Move and wheel");
                // Uses Unity's built-in white texture, and Tint gives it its color.
                UiImage picture = body.Image(Texture2D.whiteTexture);
                picture?.Height(90f)
                    .FillWidth()
                    .Tint(new Color(0.35f, 0.55f, 0.9f, 1f))
                    .UvRect(new Rect(0f, 0f, 1f, 1f));
                picture?.OnPointer(pointer =>
                {
                    // Only Move events update the status; other pointer kinds are ignored.
                    if (status != null && pointer.Kind == UiPointerKind.Move)
                    {
                        status.Value = $"Image Move uv=({pointer.Uv.x:0.00}, {pointer.Uv.y:0.00}) size={picture?.Size.x:0}x{picture?.Size.y:0}";
                    }
                });
                picture?.OnScroll(notches =>
                {
                    if (status != null)
                    {
                        // Wheel notches are shown with up to two decimals, e.g. 1.5 shows as "1.5"
                        // and 2 as "2".
                        status.Value = "Image wheel: " + notches.ToString("0.##");
                    }
                });

                body.Text("Fixed and weighted layout");
                body.Row(row =>
                {
                    row.Column(fixedWidth => fixedWidth.Text("Fixed 120"))?.FixedW(120f);
                    row.Column(one => one.Text("Weight 1"))?.WeightW(1f);
                    row.Column(two => two.Text("Weight 2"))?.WeightW(2f);
                })?.FixedH(48f);

                body.Text("Window ornament");
                body.Row(row =>
                {
                    // The click handlers restyle the live window through the captured builder, so
                    // the ornament can change after the window is built.
                    row.Button("Border", () => w.Ornament(OrnamentStyle.Border));
                    row.Button("Corners", () => w.Ornament(OrnamentStyle.BorderWithFourCorners));
                    row.Button("Classic", () => w.Ornament(OrnamentStyle.Classic));
                    row.Button("None", () => w.Ornament(OrnamentStyle.None));
                });
                body.Separator(1f);
                // Rebuild tears down this very window's scope and builds a new one.
                body.Button("Rebuild (re-scan native skins)", Rebuild);
                body.Button("Hide demo", Hide);
                body.Separator(1f);
                body.Text("Scroll content");
                // Thirty filler rows give the scroll view more content to scroll through.
                for (int i = 1; i <= 30; i++)
                {
                    body.Text("Scroll row " + i);
                }
            });

            // Makes the scroll view fill the window's height.
            scroll.FillHeight();
        });

        // Window can return null, so only a real window joins the list that SetVisible drives.
        if (_main != null)
        {
            _windows.Add(_main);
        }
    }

    /// <summary>
    /// Adds one tab of its own, whose controls only log, and two blocks in the game's Game and
    /// Lobby pages, whose controls write into an info row.
    /// </summary>
    private void BuildDemoSettings()
    {
        UiScope scope = _scope;
        if (scope == null)
        {
            return;
        }

        scope.Native.Settings.AddTab("uikit.demo", "UiKit", tab =>
        {
            tab.AddHeader("UiKit native settings");
            tab.AddToggle("Demo toggle", true, value => UiLog.Info("demo settings toggle: " + value));
            tab.AddSlider("Demo slider", 0f, 100f, 50f, value => UiLog.Info("demo settings slider: " + value.ToString("0")), "0", false);
            tab.AddDropdown("Demo dropdown", new[] { "First", "Second", "Third" }, 0, index => UiLog.Info("demo settings dropdown: " + index));
            tab.AddButton("Demo button", "Click", () => UiLog.Info("demo settings button clicked"));
            tab.AddInfo("Info rows wrap and can be updated through SetText.");
            // The stepper's display text is always "3"; steps are only logged.
            tab.AddStepper("Stepper", () => "3", delta => UiLog.Info("demo settings step: " + delta));
            tab.AddButtons("Buttons", ("One", () => UiLog.Info("demo settings buttons: one")), ("Two", () => UiLog.Info("demo settings buttons: two")));
        });

        // A per-page block proves the same API inserts rows into the game's own tabbed page.
        int gameCount = 3;
        // Locals captured by the block callbacks: each build starts with a new counter at 3, and
        // the info handle is filled in once Build runs.
        SettingsRowHandle gameInfo = null;
        scope.Native.Settings.AddBlock(new SettingsBlockSpec
        {
            Id = "uikit.demo.builtin.game",
            Page = SettingsPage.Game,
            Title = "UiKit demo block (Game)",
            Order = 10,
            Build = block =>
            {
                gameInfo = block.AddInfo("Stable Info row on the game's own Game page.");
                block.AddToggle("Demo toggle", true, value => gameInfo?.SetText("Game-page toggle: " + value));
                block.AddSlider("Demo slider", 0f, 10f, 4f, value => gameInfo?.SetText("Game-page slider: " + value.ToString("0")), "0", true);
                block.AddDropdown("Demo dropdown", new[] { "First", "Second", "Third" }, 0, index => gameInfo?.SetText("Game-page dropdown: " + index));
                // The getter reads the captured counter, so a +1 step from 3 shows 4 and the info
                // row says "Game-page counter: 4"; Reset puts it back to 3.
                block.AddStepper("Demo counter", () => gameCount.ToString(), delta =>
                {
                    gameCount += delta;
                    gameInfo?.SetText("Game-page counter: " + gameCount);
                });
                block.AddButtons("Demo buttons",
                    ("Reset", () => { gameCount = 3; gameInfo?.SetText("Game-page counter reset."); }),
                    ("Notify", () => gameInfo?.SetText("Game-page button clicked.")));
            }
        });

        // Separate counter for the Lobby block, starting at 1 and reset to 1.
        int lobbyCount = 1;
        SettingsRowHandle lobbyInfo = null;
        scope.Native.Settings.AddBlock(new SettingsBlockSpec
        {
            Id = "uikit.demo.builtin.lobby",
            Page = SettingsPage.Lobby,
            Title = "UiKit demo block (Lobby)",
            Order = 10,
            Build = block =>
            {
                lobbyInfo = block.AddInfo("This block is appended to the match-start settings box.");
                block.AddToggle("Lobby toggle", true, value => lobbyInfo?.SetText("Lobby toggle: " + value));
                block.AddStepper("Lobby counter", () => lobbyCount.ToString(), delta =>
                {
                    lobbyCount += delta;
                    lobbyInfo?.SetText("Lobby counter: " + lobbyCount);
                });
                block.AddButtons("Lobby buttons", ("Reset", () => { lobbyCount = 1; lobbyInfo?.SetText("Lobby counter reset."); }));
            }
        });
    }

    /// <summary>
    /// Adds the scoreboard column and, if a tech tree is found, a rules civilization.
    /// </summary>
    private void BuildNativeDemo(UiScope scope)
    {
        // Scoreboard columns are id-keyed: the explicit id makes a rebuild (Rebuild button, scene
        // reload) overwrite this column instead of appending a duplicate.
        _scoreboard = scope.Native.Scoreboard.AddColumn("uikit.demo.score", "UiKit demo column", null);
        // Fills the new column right away instead of waiting for the next scene load.
        RefreshDemoScoreboard();

        // The demo civilization uses a tech tree read from the game's own technologies.
        TechTree tree = FindDemoTree();
        if (tree == null)
        {
            UiLog.Info("demo: no game tech tree is available, the Rules civilization demo is skipped");
        }
        else
        {
            // The factory returns the tree found here; it is not searched again.
            scope.Native.Rules.AddCivilization("uikit.demo.civ", "UiKit civilization", () => tree);
        }
    }

    /// <summary>
    /// Gives each island in the scene a value from 0 to 99 taken from its instance id; for example,
    /// id -12345 gives 12345 % 100 = 45.
    /// </summary>
    private void RefreshDemoScoreboard()
    {
        ScoreboardColumnHandle column = _scoreboard;
        if (column == null || column.IsDisposed)
        {
            return;
        }

        var values = new Dictionary<Island, string>();
        try
        {
            Island[] islands = UnityEngine.Object.FindObjectsOfType<Island>();
            for (int i = 0; i < islands.Length; i++)
            {
                Island island = islands[i];
                // Islands for which Staging.IsOurs returns true are left out of the column.
                if (island == null || Staging.IsOurs(island.transform))
                {
                    continue;
                }

                // Math.Abs throws on int.MinValue; the catch below then logs and the values
                // collected so far are kept.
                values[island] = (Math.Abs(island.GetInstanceID()) % 100).ToString();
            }
        }
        catch (Exception e)
        {
            // OnceError is keyed, so repeated failures of this refresh log under one key.
            UiLog.OnceError("demo:scoreboard", "demo scoreboard values failed: " + e);
        }

        // Values are applied even after a failure, using whatever was collected before it.
        column.SetValues(values);
    }

    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns inactive objects; the tree comes from the first
    /// Technologies found, built for Civilization.None, and the result is null when none exists or
    /// the lookup throws.
    /// </summary>
    private static TechTree FindDemoTree()
    {
        try
        {
            Il2CppReferenceArray<UnityEngine.Object> instances =
                Resources.FindObjectsOfTypeAll(Il2CppType.Of<Technologies>());
            for (int i = 0; i < instances.Length; i++)
            {
                // The Il2Cpp array holds base Object wrappers, so each entry must be cast with
                // TryCast before its Technologies members can be used.
                Technologies technologies = instances[i]?.TryCast<Technologies>();
                if (technologies != null)
                {
                    return technologies.TechTree(Civilization.None);
                }
            }
        }
        catch (Exception e)
        {
            UiLog.OnceError("demo:tech-tree", "could not read a game tech tree: " + e);
        }

        return null;
    }

    /// <summary>
    /// Builds one small window on the given layer and adds it to the window list.
    /// </summary>
    private void BuildProbe(Layer layer, string text, Vector2 position, OrnamentStyle ornament)
    {
        UiScope scope = _scope;
        if (scope == null)
        {
            return;
        }

        UiWindow window = scope.Custom.Window(w =>
        {
            w.Title("Layer." + layer)
                .Size(340f, 240f)
                .Position(position.x, position.y)
                .Layer(layer)
                .Draggable(true)
                .Closable(true)
                .Ornament(ornament);

            w.Body.Paragraph(text);
            // The button calls the window's BringToFront directly.
            w.Body.Button("Bring to front", w.BringToFront);
        });

        if (window != null)
        {
            _windows.Add(window);
        }
    }

    private void Close()
    {
        // Same teardown as Dispose; the main window's close handler calls it.
        _requested = false;
        DestroyScope();
    }

    /// <summary>
    /// Dead or null windows are skipped, so one destroyed window does not stop the others from
    /// changing.
    /// </summary>
    private void SetVisible(bool visible)
    {
        _visible = visible;
        for (int i = 0; i < _windows.Count; i++)
        {
            UiWindow window = _windows[i];
            if (window == null || !window.IsAlive)
            {
                continue;
            }

            if (visible)
            {
                window.Show();
            }
            else
            {
                window.Hide();
            }
        }
    }

    /// <summary>
    /// Every field is reset before Dispose, and _scope is nulled first, so a second call while
    /// Dispose is running finds nothing to dispose.
    /// </summary>
    private void DestroyScope()
    {
        _built = false;
        _visible = false;
        _main = null;
        _scoreboard = null;
        _windows.Clear();

        UiScope scope = _scope;
        _scope = null;
        if (scope == null)
        {
            return;
        }

        try
        {
            scope.Dispose();
        }
        catch (Exception e)
        {
            // A failed dispose is logged only; the fields are already reset, so the next Build
            // starts clean.
            UiLog.Error("demo scope dispose failed: " + e);
        }
    }
}
