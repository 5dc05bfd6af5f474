/*
 * Manages the lifetime of a demo UI built through a UiKit runtime. The demo is a scope created
 * under a fixed id, holding a scrollable main window, two probe windows on different layers,
 * native top-bar buttons, a settings tab, two settings blocks, a scoreboard column and, when a
 * tech tree is found, a rules civilization. Request, Show and Rebuild set a request flag.
 * OnSceneLoaded acts on that flag only after a scene with the game's bar loads; from then on later
 * loads just refresh the scoreboard while the main window lives. Show and Hide switch the windows
 * listed in _windows without rebuilding them. DestroyScope resets every field and disposes the
 * scope, and Build only runs after that reset.
 */
using System;
using System.Collections.Generic;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using Il2CppInterop.Runtime;
using MelsaNex.UiKit.Custom;
using MelsaNex.UiKit.Native;
using UnityEngine;

namespace MelsaNex.UiKit;

internal sealed class DemoController
{
    /// <summary>
    /// Every build passes this same id to CreateScope, so a new scope is always created after the
    /// old one has been disposed.
    /// </summary>
    private const string DemoScopeId = "melsanex.uikit.demo";

    private readonly UiKitRuntime _runtime;
    /// <summary>
    /// Null whenever no demo is built. It is owned here and disposed only by DestroyScope.
    /// </summary>
    private UiScope? _scope;
    /// <summary>
    /// Show and OnSceneLoaded check whether this window is still alive to choose between rebuilding
    /// and reusing the demo.
    /// </summary>
    private UiWindow? _main;
    /// <summary>
    /// Filled by BuildNativeDemo. It is refreshed on later scene loads while the main window lives.
    /// </summary>
    private ScoreboardColumnHandle? _scoreboard;
    /// <summary>
    /// Records that the demo is wanted. OnSceneLoaded does nothing while this is false, and Hide,
    /// Close and Dispose clear it.
    /// </summary>
    private bool _requested;
    /// <summary>
    /// Cleared by Hide, so a built demo can exist while IsVisible is false.
    /// </summary>
    private bool _visible;
    /// <summary>
    /// Guards Build against running twice. Only DestroyScope clears it.
    /// </summary>
    private bool _built;
    /// <summary>
    /// Holds the windows that SetVisible switches. It is cleared on every build and teardown, so it
    /// only lists windows of the current scope.
    /// </summary>
    private readonly List<UiWindow> _windows = new();

    public DemoController(UiKitRuntime runtime)
    {
        _runtime = runtime;
    }

    /// <summary>True only while a visible demo UI exists.</summary>
    public bool IsVisible => _visible && _built && _main != null && _main.IsAlive;

    /// <summary>Ask for the demo UI. It is built on the next scene load that has the game's UI.</summary>
    public void Request()
    {
        _requested = true;
    }

    /// <summary>
    /// Unlike OnSceneLoaded, this builds at once without checking for the game's bar. A missing
    /// scope or a dead main window causes a full rebuild; otherwise the existing windows are shown
    /// again.
    /// </summary>
    public void Show()
    {
        _requested = true;
        if (!_built || _scope == null || _main == null || !_main.IsAlive)
        {
            DestroyScope();
            Build();
        }
        else
        {
            SetVisible(true);
        }
    }

    /// <summary>
    /// Windows stay built and are only hidden. Clearing the flag also stops the next scene load
    /// from recreating the demo.
    /// </summary>
    public void Hide()
    {
        _requested = false;
        SetVisible(false);
    }

    /// <summary>
    /// IsVisible is false when the main window is dead, so in that case Toggle goes through Show
    /// and rebuilds.
    /// </summary>
    public void Toggle()
    {
        if (IsVisible)
        {
            Hide();
        }
        else
        {
            Show();
        }
    }

    /// <summary>
    /// The runtime's templates are invalidated before the scope is torn down and rebuilt, so every
    /// widget of the new build is created after that invalidation.
    /// </summary>
    public void Rebuild()
    {
        _requested = true;
        _runtime.Templates.Invalidate();
        DestroyScope();
        Build();
    }

    /// <summary>
    /// Exceptions are logged and not rethrown, so a failing demo cannot break the caller's
    /// scene-load handling.
    /// </summary>
    public void OnSceneLoaded()
    {
        if (!_requested)
        {
            return;
        }
        try
        {
            // Wait for a scene that has the game's UI bar.
            if (GameUi.FindActiveBar() == null)
            {
                UiLog.Info("demo is enabled and will be created after a scene with the game UI loads");
                return;
            }
            // Layers are refreshed on every qualifying load, before either branch runs.
            _runtime.Layers.Refresh();
            // A living demo is kept as is; only its scoreboard values are recomputed for the
            // islands of the new scene.
            if (_built && _main != null && _main.IsAlive)
            {
                RefreshDemoScoreboard();
            }
            else
            {
                DestroyScope();
                Build();
            }
        }
        catch (Exception ex)
        {
            UiLog.Error("demo scene hook failed: " + ex);
        }
    }

    /// <summary>
    /// Safe to call more than once, because DestroyScope returns early when no scope is held.
    /// </summary>
    public void Dispose()
    {
        _requested = false;
        DestroyScope();
    }

    /// <summary>
    /// Returns at once when a demo is already built. Callers call DestroyScope first to clear
    /// _built.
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
            var scope = _runtime.CreateScope(DemoScopeId);
            // When no scope is returned, no state has changed yet, so _built stays false and a
            // later Show or scene load tries again.
            if (scope == null)
            {
                UiLog.Error("demo could not create its UiKit scope");
                return;
            }
            // _scope must be set before BuildMain and BuildDemoSettings run, because both read it
            // and return early when it is null.
            _scope = scope;
            _built = true;
            _visible = true;
            _windows.Clear();

            BuildMain();

            // The ready callback registers the demo's buttons on the native top bar.
            scope.WhenReady(ui =>
            {
                UiLog.Info("demo: the startup registration point fired");
                ui.Native.TopBar.AddIconButton("hammer", "UiKit demo", Toggle);
                // Captured by the order-5 button's click. Each click flips it and applies it to
                // the order-15 button.
                bool interactable = true;
                // Declared before the first Add so that button's OnClick can capture it. It is
                // assigned by the second Add, and the ?. makes a click before then flip only the
                // flag.
                TopBarButtonHandle? interactiveButton = null;
                ui.Native.TopBar.Add(new TopBarButtonSpec
                {
                    Id = "uikit.demo.interactable",
                    IconName = "hammer",
                    Tooltip = "UiKit order 5; click toggles whether the order 15 button is interactable",
                    Order = 5,
                    OnClick = () =>
                    {
                        interactable = !interactable;
                        interactiveButton?.SetInteractable(interactable);
                    },
                });
                interactiveButton = ui.Native.TopBar.Add(new TopBarButtonSpec
                {
                    Id = "uikit.demo.order",
                    IconName = "hammer",
                    Tooltip = "UiKit order 15",
                    Order = 15,
                    OnClick = Toggle,
                });
                // Looks the order-15 button up again by its id. A warning is logged when the
                // lookup fails.
                if (ui.Native.TopBar.Get("uikit.demo.order") == null)
                {
                    UiLog.Warn("demo: TopBar.Get did not return the ordered button");
                }
            });

            BuildDemoSettings();
            BuildNativeDemo(scope);

            // The two probes use different layers and positions so both can be compared against
            // the game's UI.
            BuildProbe(Layer.Game, "This window is on Layer.Game. It should sit in the HUD band, below the game's popups.",
                new Vector2(700, 80), OrnamentStyle.BorderWithTwoCorners);
            BuildProbe(Layer.BehindGame, "This window is on Layer.BehindGame. The game's own UI should draw over it.",
                new Vector2(760, 300), OrnamentStyle.None);

            UiLog.Info("demo windows created; use Rebuild inside the demo after the game's UI has loaded to re-scan native skins");
        }
        catch (Exception ex)
        {
            UiLog.Error("demo build failed: " + ex);
            // Resets _built and _visible, which were set before the windows were created, so a
            // later Show or scene load can retry.
            DestroyScope();
        }
    }

    /// <summary>
    /// Returns without a scope. The window's body callbacks all share the single status text
    /// declared below.
    /// </summary>
    private void BuildMain()
    {
        var scope = _scope;
        if (scope == null)
        {
            return;
        }
        // Declared outside the builder so every callback can write to it. Each callback
        // null-checks it because body.Text may return null.
        UiText? status = null;
        _main = scope.Custom.Window(w =>
        {
            w.Title("UiKit demo")
                .Size(620, 640)
                .Position(80, 80)
                .Draggable(true)
                .Fullscreenable(true)
                .FullscreenButton(true)
                .Closable(true)
                .Ornament(OrnamentStyle.Border);
            // Closing runs Close, which tears down the whole scope, probes and native
            // registrations included, instead of only hiding the window.
            w.OnClose(Close);

            w.Body.Scroll(body =>
            {
                body.Paragraph(
                    "This is the library's built-in smoke test. It uses the same public API as a mod. The widgets below " +
                    "are native clones when their game templates are available, otherwise managed fallbacks. Use " +
                    "Rebuild after entering a match to re-scan the native templates.");
                body.Text($"Template policy: {_runtime.Options.Templates}");
                status = body.Text("Ready.");
                status?.Color(new Color(0.95f, 0.83f, 0.55f));

                body.Separator(3);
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
                    // Passes no handler and then disables the button, so it only shows the
                    // disabled look.
                    row.Button("Disabled", null)?.Interactable(false);
                    row.IconButton("hammer", () =>
                    {
                        if (status != null)
                        {
                            status.Value = "Icon button clicked.";
                        }
                    }, "UiKit demo icon button");

                    // The two sprite-based buttons are added only when the theme supplies a hammer
                    // sprite.
                    var hammer = _runtime.Theme.Icon("hammer");
                    if (hammer != null)
                    {
                        row.IconButton(hammer, () =>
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
                        })?.Icon(hammer);
                    }
                })?.Spacing(10);

                body.Text("Toggle, slider and dropdown (hover them for tooltips)");
                var toggle = body.Toggle("Toggle me", true, value =>
                {
                    if (status != null)
                    {
                        status.Value = "Toggle: " + value;
                    }
                });
                toggle?.Tooltip("A toggle with the game's own tooltip.");
                var slider = body.Slider(0, 100, 50, value =>
                {
                    if (status != null)
                    {
                        status.Value = "Slider: " + value.ToString("0");
                    }
                });
                slider?.Format("0");
                slider?.Tooltip("Icons work in tooltips: {r.gold} {r.food} {o.population}");
                var dropdown = body.Dropdown(new[] { "First option", "Second option", "Third option" }, 0, index =>
                {
                    if (status != null)
                    {
                        status.Value = "Dropdown index: " + index;
                    }
                });
                dropdown?.Tooltip("A dropdown tooltip.");

                body.Text("The game's dialog (on the match screen)");
                body.Row(row =>
                {
                    row.Button("Ask", () =>
                    {
                        // Confirm returns false when the game's dialog cannot be shown. The status
                        // then reports that, and neither callback runs.
                        if (!scope.Native.Dialogs.Confirm("UiKit demo: do you want 5 {r.gold}? (nothing is given)", () =>
                        {
                            if (status != null)
                            {
                                status.Value = "Dialog: confirmed";
                            }
                        }, () =>
                        {
                            if (status != null)
                            {
                                status.Value = "Dialog: cancelled";
                            }
                        }))
                        {
                            if (status != null)
                            {
                                status.Value = "Dialog: not available on this screen";
                            }
                        }
                    });
                    row.Button("Info", () =>
                    {
                        // Same pattern as Ask, with one callback for when the box is closed.
                        if (!scope.Native.Dialogs.Info("UiKit demo: an information box with the game's dialog.", () =>
                        {
                            if (status != null)
                            {
                                status.Value = "Dialog: closed";
                            }
                        }))
                        {
                            if (status != null)
                            {
                                status.Value = "Dialog: not available on this screen";
                            }
                        }
                    });
                })?.Spacing(10);

                body.Text("Grid");
                body.Grid(3, 90, 32, grid =>
                {
                    for (var i = 0; i < 6; i++)
                    {
                        // A for loop variable is shared by all iterations. Without this copy,
                        // every closure would report 6, the value after the loop ends.
                        var number = i;
                        grid.Button(number.ToString(), () =>
                        {
                            if (status != null)
                            {
                                status.Value = "Grid button " + number;
                            }
                        });
                    }
                })?.Height(72);

                body.Text("Flexible grid");
                body.Grid(grid =>
                    {
                        for (var i = 0; i < 4; i++)
                        {
                            // Same per-iteration copy. Without it, each button would report 4.
                            var number = i;
                            grid.Button("Auto " + number, () =>
                            {
                                if (status != null)
                                {
                                    status.Value = "Flexible grid button " + number;
                                }
                            });
                        }
                    })
                    ?.CellSize(100, 32)
                    .Spacing(10, 4);

                body.Text("Image pointer and wheel");
                // The white texture is tinted blue below, so the image has a visible area to
                // hover.
                var picture = body.Image(Texture2D.whiteTexture);
                picture?.Height(90).FillWidth().KeepAspect(false);
                picture?.Tooltip("An image: move the mouse or the wheel over it.");
                picture?.Tint(new Color(0.35f, 0.55f, 0.9f))
                    .UvRect(new Rect(0, 0, 1, 1));
                picture?.OnPointer(e =>
                {
                    // Only Move events update the status; other pointer kinds are ignored. The uv
                    // values are formatted with two decimals and the size comes from picture
                    // itself.
                    if (status != null && e.Kind == UiPointerKind.Move)
                    {
                        status.Value = $"Image Move uv=({e.Uv.x:0.00}, {e.Uv.y:0.00}) size={picture?.Size.x:0}x{picture?.Size.y:0}";
                    }
                });
                picture?.OnScroll(notches =>
                {
                    if (status != null)
                    {
                        status.Value = "Image wheel: " + notches.ToString("0.##");
                    }
                });

                body.Text("Fixed and weighted layout");
                var row = body.Row(values =>
                {
                    // The first column has a fixed width of 120; the other two carry weights 1 and
                    // 2.
                    values.Column(fixedWidth => fixedWidth.Text("Fixed 120"))?.FixedW(120);
                    values.Column(one => one.Text("Weight 1"))?.WeightW();
                    values.Column(two => two.Text("Weight 2"))?.WeightW(2);
                });
                row?.FixedH(48);

                body.Text("Window ornament");
                body.Row(row =>
                {
                    // These clicks call w.Ornament after the build is done, changing the
                    // decoration of the live window.
                    row.Button("Border", () => w.Ornament(OrnamentStyle.Border));
                    row.Button("Corners", () => w.Ornament(OrnamentStyle.BorderWithFourCorners));
                    row.Button("Classic", () => w.Ornament(OrnamentStyle.Classic));
                    row.Button("None", () => w.Ornament(OrnamentStyle.None));
                });

                body.Separator(1);
                body.Button("Rebuild (re-scan native skins)", Rebuild);
                body.Button("Hide demo", Hide);

                body.Separator(1);
                body.Text("Scroll content");
                // Thirty rows make the body taller than the window, so the scroll area can be
                // tried out.
                for (var i = 1; i <= 30; i++)
                {
                    body.Text("Scroll row " + i);
                }
            })?.FillHeight();
        });
        // _main stays null when the window could not be made. IsVisible is then false, and the
        // next Show rebuilds.
        if (_main != null)
        {
            _windows.Add(_main);
        }
    }

    /// <summary>
    /// Each counter is a local captured by its closures, so every build starts again from 3, 3 and
    /// 1.
    /// </summary>
    private void BuildDemoSettings()
    {
        var scope = _scope;
        if (scope == null)
        {
            return;
        }
        var tabCount = 3;
        scope.Native.Settings.AddTab("uikit.demo", "UiKit", tab =>
        {
            tab.AddHeader("UiKit native settings");
            tab.AddToggle("Demo toggle", true, value => UiLog.Info("demo settings toggle: " + value));
            tab.AddSlider("Demo slider", 0, 100, 50, value => UiLog.Info("demo settings slider: " + value.ToString("0")),
                "0", false);
            tab.AddDropdown("Demo dropdown", new[] { "First", "Second", "Third" }, 0, index => UiLog.Info("demo settings dropdown: " + index));
            tab.AddButton("Demo button", "Click", () => UiLog.Info("demo settings button clicked"));
            tab.AddInfo("Info rows wrap and can be updated through SetText.");
            // The getter reads the current count each time, and the delta is added without any
            // bounds.
            tab.AddStepper("Stepper", () => tabCount.ToString(), delta => tabCount += delta);
            tab.AddButtons("Buttons",
                ("One", () => UiLog.Info("demo settings buttons: one")),
                ("Two", () => UiLog.Info("demo settings buttons: two")));
        });

        var gameCount = 3;
        // Assigned inside Build. The callbacks use ?. so they do nothing until that assignment has
        // happened.
        SettingsRowHandle? gameInfo = null;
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
                block.AddSlider("Demo slider", 0, 10, 4, value => gameInfo?.SetText("Game-page slider: " + value.ToString("0")),
                    "0", true);
                block.AddDropdown("Demo dropdown", new[] { "First", "Second", "Third" }, 0,
                    index => gameInfo?.SetText("Game-page dropdown: " + index));
                block.AddStepper("Demo counter", () => gameCount.ToString(), delta =>
                {
                    gameCount += delta;
                    gameInfo?.SetText("Game-page counter: " + gameCount);
                });
                block.AddButtons("Demo buttons",
                    ("Reset", () =>
                    {
                        // Reset restores the starting value of 3 and reports it in the info row.
                        gameCount = 3;
                        gameInfo?.SetText("Game-page counter reset.");
                    }),
                    ("Notify", () => gameInfo?.SetText("Game-page button clicked.")));
            },
        });

        var lobbyCount = 1;
        SettingsRowHandle? lobbyInfo = null;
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
                block.AddButtons("Lobby buttons",
                    ("Reset", () =>
                    {
                        // Reset restores the starting value of 1 and reports it in the info row.
                        lobbyCount = 1;
                        lobbyInfo?.SetText("Lobby counter reset.");
                    }));
            },
        });
    }

    private void BuildNativeDemo(UiScope scope)
    {
        // The column is filled right away, then again on each scene load while the demo lives.
        _scoreboard = scope.Native.Scoreboard.AddColumn("uikit.demo.score", "UiKit demo column");
        RefreshDemoScoreboard();

        // The demo civilization uses a tech tree read from the game's own technologies.
        var tree = FindDemoTree();
        if (tree == null)
        {
            UiLog.Info("demo: no game tech tree is available, the Rules civilization demo is skipped");
        }
        else
        {
            // The provider returns the same tree captured here on every call.
            scope.Native.Rules.AddCivilization("uikit.demo.civ", "UiKit civilization", () => tree);
        }
    }

    /// <summary>
    /// Scans every loaded Technologies object, including inactive ones, and returns the tree of the
    /// first object that casts for Civilization.None. Any failure is logged once under its key, and
    /// the method returns null.
    /// </summary>
    private static TechTree? FindDemoTree()
    {
        try
        {
            var instances = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Technologies>());
            for (var i = 0; i < instances.Length; i++)
            {
                var technologies = instances[i]?.TryCast<Technologies>();
                if (technologies != null)
                {
                    return technologies.TechTree(Civilization.None);
                }
            }
        }
        catch (Exception ex)
        {
            UiLog.OnceError("demo:tech-tree", "could not read a game tech tree: " + ex);
        }
        return null;
    }

    private void RefreshDemoScoreboard()
    {
        var column = _scoreboard;
        if (column == null || column.IsDisposed)
        {
            return;
        }
        // Islands that are filtered out get no entry. Any value added before an exception is still
        // passed to SetValues.
        var values = new Dictionary<Island, string>();
        try
        {
            foreach (var island in UnityEngine.Object.FindObjectsOfType<Island>())
            {
                // Islands placed under UiKit's own staging are skipped.
                if (island == null || Staging.IsOurs(island.transform))
                {
                    continue;
                }
                // The value shown is the instance id's absolute value modulo 100, so it always
                // lies between 0 and 99. For example, an id of -12345 becomes 12345, then "45".
                values[island] = (Math.Abs(island.GetInstanceID()) % 100).ToString();
            }
        }
        catch (Exception ex)
        {
            UiLog.OnceError("demo:scoreboard", "demo scoreboard values failed: " + ex);
        }
        column.SetValues(values);
    }

    /// <summary>
    /// Each probe is a 340 by 240 window. Adding it to _windows makes Show and Hide switch it
    /// together with the main window.
    /// </summary>
    private void BuildProbe(Layer layer, string text, Vector2 position, OrnamentStyle ornament)
    {
        if (_scope == null)
        {
            return;
        }
        var probe = _scope.Custom.Window(w =>
        {
            w.Title("Layer." + layer)
                .Size(340, 240)
                .Position(position.x, position.y)
                .Layer(layer)
                .Draggable(true)
                .Closable(true)
                .Ornament(ornament);
            w.Body.Paragraph(text);
            w.Body.Button("Bring to front (within its layer)", w.BringToFront);
        });
        if (probe != null)
        {
            _windows.Add(probe);
        }
    }

    /// <summary>
    /// Runs when the main window is closed. Clearing the flag keeps scene loads from rebuilding the
    /// demo afterwards.
    /// </summary>
    private void Close()
    {
        _requested = false;
        DestroyScope();
    }

    /// <summary>
    /// Dead windows are skipped. Top-bar buttons and settings entries are not touched, so they stay
    /// registered while the demo is hidden.
    /// </summary>
    private void SetVisible(bool visible)
    {
        _visible = visible;
        foreach (var window in _windows)
        {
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

    private void DestroyScope()
    {
        // All fields are reset before Dispose, so the state is consistent even when Dispose
        // throws.
        _built = false;
        _visible = false;
        _main = null;
        _scoreboard = null;
        _windows.Clear();
        var scope = _scope;
        // _scope is cleared before Dispose, so any call that reaches DestroyScope again during
        // disposal finds no scope and returns.
        _scope = null;
        if (scope == null)
        {
            return;
        }
        try
        {
            scope.Dispose();
        }
        catch (Exception ex)
        {
            // A failing Dispose is only logged. The controller has already dropped the scope and
            // can build a new one.
            UiLog.Error("demo scope dispose failed: " + ex);
        }
    }
}
