/*
 * Shows a HUD postcard that asks about disabling inlining and offers two buttons. Either choice
 * sets Settings.DisableInlining. "Restart" saves the game and the mod settings, then does a full
 * restart. "Ignore" fades the overlay out and removes it. The postcard, text and menu are added to
 * the scene hidden, and the overlay drives their Update and Render itself. A coroutine runs the
 * sequence: wait for a wipe, show the card, poll until a button sets selection, then act on it.
 */
using Celeste.Mod;
using MonoMod;
using MonoMod.Utils;
using System.Collections;
using System.Collections.Generic;
using Bitsbolts.Components;
using static Bitsbolts.MainModule;

namespace Bitsbolts.Ui;

internal class DisableInliningOverlay : Overlay
{
    internal Postcard postcard = null!;
    internal Entity componentSlave = null!;
    internal TextMenu menu = null!;
    internal PostcardRenderer renderer = null!;
    /// <summary>
    /// Written by the button callbacks; Display polls it each frame until it leaves None.
    /// </summary>
    internal Selection selection = Selection.None;

    internal enum Selection
    {
        None,
        Restart,
        Ignore,
    }

    internal DisableInliningOverlay()
    {
        // The overlay draws on the HUD and keeps updating while the game is paused, frozen or
        // transitioning.
        this.Tag |= Tags.HUD | Tags.PauseUpdate | Tags.FrozenUpdate | Tags.TransitionUpdate;
    }

    public override void Added(Scene scene)
    {
        // Kept invisible so the scene skips it; Render draws it through the postcard's
        // subrenderer.
        scene.Add(postcard = new SubrendererPostcard(scene, renderer = new PostcardRenderer()) { Visible = false, });
        scene.Add(componentSlave = new Entity() { Visible = false });
        // componentSlave only carries the title and body text components, which the
        // PostcardRenderer draws.
        componentSlave.Add(new FancyTextComponent(FancyText.Parse(
            Util.DialogNlOrKey("bitsbolts_card_disableinlining_title"),
            300, 1), new Vector2(625f, 90f), new Vector2(0.5f, 0.5f), true));
        componentSlave.Add(new FancyTextComponent(
            Celeste.FancyText.Parse(Util.DialogNlOrKey("bitsbolts_card_disableinlining_body"), (int)(postcard.Width * 0.8), 5),
            new Vector2(postcard.Width / 2, 130)
        ));
        renderer.entities.Add(componentSlave);
        scene.Add(menu = new TextMenu() { AutoScroll = false, Visible = false, Focused = false, Position = new Vector2(postcard.Width / 2, 440), });
        renderer.entities.Add(menu); // the menu has to be included to check visibility in PostcardRenderer.
        menu.Add(new TextMenu.Button(Util.DialogNlOrKey("bitsbolts_card_disableinlining_option_restart")).Pressed(() => selection = Selection.Restart));
        menu.Add(new TextMenu.Button(Util.DialogNlOrKey("bitsbolts_card_disableinlining_option_ignore")).Pressed(() => selection = Selection.Ignore));
        Add(new Coroutine(Display(), true));

        base.Added(scene);
    }

    public override void Removed(Scene scene)
    {
        // These three entities were added to the scene in Added, so they must be taken out here
        // too.
        scene.Remove(postcard);
        scene.Remove(menu);
        scene.Remove(componentSlave);

        base.Removed(scene);
    }

    internal IEnumerator Display()
    {
        Celeste.Level level = Scene as Celeste.Level;
        // A wipe still fading in is awaited; any other unfinished wipe is cancelled before the
        // card appears.
        if (level != null && level.Wipe != null && !level.Wipe.Completed)
        {
            if (level.Wipe.WipeIn)
            {
                yield return level.Wipe.Wait();
            }
            else
            {
                level.Wipe.Cancel();
            }
        }

        yield return FadeIn();
        yield return postcard.Show();
        menu.Focused = true;

        while (selection == Selection.None)
        {
            yield return null;
        }
        // Stops Update from calling menu.Update, so no further input reaches the buttons.
        menu.Active = false;
        yield return postcard.Hide();
        Settings.DisableInlining = true;
        switch (selection)
        {
            case Selection.Restart:
                // Waits for the game save first. The mod settings are then saved on a worker
                // thread, which sets done. The loop waits for both done and the save icon leaving
                // the screen, then pauses 0.5 s before restarting.
                Celeste.UserIO.SaveHandler(true, true);
                while (Celeste.UserIO.Saving) 
                { 
                    yield return null; 
                }
                Celeste.SaveLoadIcon.Show(Engine.Scene);
                bool done = false;
                Celeste.RunThread.Start(() =>
                {
                    Instance.SaveSettings();
                    done = true;
                    Celeste.SaveLoadIcon.Hide();
                }, "BB_IO");
                while (!done || Celeste.SaveLoadIcon.OnScreen)
                {
                    yield return null;
                }
                yield return 0.5f;
                Celeste.Mod.Everest.QuickFullRestart();
                yield break;
            case Selection.Ignore:
                // The save icon is left to finish before fading out.
                while (Celeste.SaveLoadIcon.OnScreen)
                {
                    yield return null;
                }
                yield return FadeOut();
                RemoveSelf();
                yield break;
        }
    }

    public override void Update()
    {
        base.Update();
        // Child entities, the save icon and the level wipe are advanced here; the menu is advanced
        // only while Active.
        postcard.Update();
        componentSlave.Update();
        if (menu.Active)
        {
            menu.Update();
        }
        if (Celeste.SaveLoadIcon.OnScreen)
        {
            Celeste.SaveLoadIcon.Instance.Update();
        }
        if (Scene is Celeste.Level level && level.Wipe != null)
        {
            level.Wipe.Update(level);
        }
    }

    public override void Render()
    {
        RenderFade();
        postcard.Render();
        if (Celeste.SaveLoadIcon.OnScreen)
        {
            Celeste.SaveLoadIcon.Instance.Render();
        }

        base.Render();
    }

    /// <summary>
    /// Renderer used internally for Subrenderer.
    /// The one already provided by the lib checks if any menu is visible,
    ///   which can cause the "hover" sound to pop really loud when pressing arrow keys to navigate the menu.
    /// </summary>
    internal class PostcardRenderer : Renderer
    {
        internal List<Entity> entities = new();

        public override void Render(Scene scene)
        {
            foreach (var e in entities)
            {
                // Each entity is forced visible only for this draw and then restored, so it stays
                // hidden from the scene's own rendering.
                bool visible = e.Visible;
                e.Visible = true;
                e.Render();
                e.Visible = visible;
            }
        }
    }
}
