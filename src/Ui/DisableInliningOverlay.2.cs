using Bitsbolts.Components;
using Bitsbolts.Ui;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections;
using System.Collections.Generic;

namespace Bitsbolts.Ui
{
    /// <summary>
    /// Card asking to turn off a runtime setting, offering restart (saving first) or continuing; it
    /// stays alive through pause, freeze and transitions.
    /// </summary>
    internal class DisableInliningOverlay : Overlay
    {
        internal Postcard postcard;
        internal Entity componentSlave;
        internal TextMenu menu;
        internal PostcardRenderer renderer;
        internal Selection selection;

        internal enum Selection
        {
            None,
            Restart,
            Ignore,
        }

        /// <summary>
        /// Renders its entities onto the card even while they are hidden, restoring each one's
        /// Visible flag afterwards, so they never draw on their own in the scene.
        /// </summary>
        internal class PostcardRenderer : Renderer
        {
            internal List<Entity> entities = new List<Entity>();

            public override void Render(Scene scene)
            {
                foreach (Entity entity in entities)
                {
                    bool visible = entity.Visible;
                    entity.Visible = true;
                    entity.Render();
                    entity.Visible = visible;
                }
            }
        }

        internal DisableInliningOverlay()
        {
            this.Tag |= (int)Tags.HUD | (int)Tags.PauseUpdate | (int)Tags.FrozenUpdate | (int)Tags.TransitionUpdate;
        }

        public override void Added(Scene scene)
        {
            // Hidden so the card only draws through this overlay's Render, not again through the
            // HUD pass.
            scene.Add(postcard = new SubrendererPostcard(scene, renderer = new PostcardRenderer()) { Visible = false } );

            scene.Add(componentSlave = new Entity() { Visible = false });
            componentSlave.Add(new FancyTextComponent(FancyText.Parse(
                Util.DialogNlOrKey("bitsbolts_card_disableinlining_title"),
                300, 1), new Vector2(625f, 90f), new Vector2(0.5f, 0.5f), true));
            // The same entity is added twice, so the renderer draws both text components twice per
            // frame.
            renderer.entities.Add(componentSlave);
            componentSlave.Add(new FancyTextComponent(
                FancyText.Parse(
                    Util.DialogNlOrKey("bitsbolts_card_disableinlining_body"),
                    (int)(postcard.Width * 0.8), 5), new Vector2(postcard.Width / 2, 260f), new Vector2(0.5f, 0.5f), true));
            renderer.entities.Add(componentSlave);

            // Hidden and unfocused; it is drawn only through the card's renderer and takes input
            // only after the card has finished showing.
            scene.Add(menu = new TextMenu()
            {
                AutoScroll = false,
                Visible = false,
                Focused = false,
                Position = new Vector2(postcard.Width / 2, 450f)
            });
            renderer.entities.Add(menu);
            menu.Add(new TextMenu.Button(Util.DialogNlOrKey("bitsbolts_card_disableinlining_option_restart")).Pressed(() =>
            {
                selection = Selection.Restart;
            }));
            menu.Add(new TextMenu.Button(Util.DialogNlOrKey("bitsbolts_card_disableinlining_option_ignore")).Pressed(() =>
            {
                selection = Selection.Ignore;
            }));

            Add(new Coroutine(Display()));
            base.Added(scene);
        }
        internal IEnumerator Display()
        {
            // An incoming wipe is allowed to finish; an outgoing one is cancelled so the level
            // does not change underneath the card.
            if (Scene is Level level && level.Wipe != null && !level.Wipe.Completed)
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
            while (selection == Selection.None) yield return null;
            // Stops further presses, since Update only runs the menu while it is active.
            menu.Active = false;
            yield return postcard.Hide();

            // Set for both choices, not only for restart.
            MainModule.Settings.DisableInlining = true;
            switch (selection)
            {
                case Selection.Restart:
                    // The save file must finish writing before settings are saved and the game
                    // restarts, or progress could be lost.
                    UserIO.SaveHandler(true, true);
                    while (UserIO.Saving) yield return null;
                    SaveLoadIcon.Show(Engine.Scene);
                    bool done = false;
                    // Settings are written off the main thread; the loop waits both for the write
                    // and for the save icon to leave the screen before restarting.
                    RunThread.Start(() =>
                    {
                        MainModule.Instance.SaveSettings();
                        done = true;
                        SaveLoadIcon.Hide();
                    }, "BB_IO", false);
                    while (!done || SaveLoadIcon.OnScreen) yield return null;
                    yield return .5f;
                    Everest.QuickFullRestart();
                    break;
                case Selection.Ignore:
                    yield return FadeOut();
                    RemoveSelf();
                    break;
            }
        }

        public override void Removed(Scene scene)
        {
            scene.Remove(postcard);
            scene.Remove(menu);
            scene.Remove(componentSlave);
            base.Removed(scene);
        }

        /// <summary>
        /// Child entities, the wipe and the save icon are updated here by hand so they keep moving
        /// while the level is paused or frozen.
        /// </summary>
        public override void Update()
        {
            base.Update();
            postcard.Update();
            componentSlave.Update();
            if (menu.Active)
                menu.Update();
            if (SaveLoadIcon.OnScreen)
                SaveLoadIcon.Instance.Update();
            if (Scene is Level level && level.Wipe != null)
                level.Wipe.Update(level);
        }

        public override void Render()
        {
            this.RenderFade();
            postcard.Render();  
            if (SaveLoadIcon.OnScreen)
                SaveLoadIcon.Instance.Render();
            base.Render();
        }
    }
}
