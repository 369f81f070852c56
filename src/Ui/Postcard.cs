/*
 * Shows a card image with greeting text on the HUD, moved in and out by coroutines. Each frame a
 * before-render hook draws the card into an offscreen target the size of the texture. Render then
 * draws that target, rotated and faded, at Position. The target is freed when the entity is
 * removed or its scene ends.
 */
using Celeste;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System.Collections;

namespace Bitsbolts.Ui
{
    public class Postcard : Entity
    {
        protected MTexture Texture;
        /// <summary>
        /// Offscreen target that holds the finished card. BeforeRender creates it on demand and
        /// Dispose frees it, so it is null before the first pre-render pass and after removal.
        /// </summary>
        protected VirtualRenderTarget target;

        private float rotation = 0f;
        private float alpha = 1f;
        private float scale = 1f;
        public int Width => Texture.Width;
        public int Height => Texture.Height;
        /// <summary>
        /// Uses integer halves of the texture size, so an odd width rounds down.
        /// </summary>
        public Vector2 Center => new Vector2(Texture.Width / 2, Texture.Height / 2);

        public Postcard()
        {
            // Nothing draws until Show sets Visible.
            Active = false;
            Visible = false;
            Texture = GFX.Gui["bitsbolts/postcard"];
            AddTag(Tags.HUD);
            Add(new BeforeRenderHook(BeforeRender));
        }

        public virtual IEnumerator Show()
        {
            Audio.Play("event:/ui/main/postcard_ch5_in");
            // Slides from 200 pixels below screen center up to center while fading in and turning
            // from -0.1 to 0.05 radians. At p = 0.5, CubeOut gives 0.875, so the card sits 25
            // pixels below center at alpha 0.875.
            Vector2 center = new Vector2(Engine.Width, Engine.Height) / 2f;
            Vector2 from = center + new Vector2(0f, 200f);
            Vector2 to = center;
            float rotationFrom = -0.1f;
            float rotationTo = 0.05f;
            Visible = true;
            // p advances by frame time, so the animation lasts about one second at any frame rate.
            for (float p = 0f; p < 1f; p += Engine.DeltaTime)
            {
                Position = from + (to - from) * Ease.CubeOut(p);
                alpha = Ease.CubeOut(p);
                rotation = rotationFrom + (rotationTo - rotationFrom) * Ease.CubeOut(p);
                yield return null;
            }
            // The loop exits before p reaches 1, so alpha is set to its end value here.
            alpha = 1f;
        }

        public virtual IEnumerator Hide()
        {
            Audio.Play("event:/ui/main/postcard_ch5_out");
            Vector2 center = new Vector2(Engine.Width, Engine.Height) / 2f;
            // Starts from the current position and rotation.
            Vector2 from = Position;
            Vector2 to = center + new Vector2(0f, -200f);
            float rotationFrom = rotation;
            float rotationTo = rotation + 0.1f;
            for (float p = 0f; p < 1f; p += Engine.DeltaTime)
            {
                Position = from + (to - from) * Ease.CubeIn(p);
                alpha = 1f - Ease.CubeIn(p);
                rotation = rotationFrom + (rotationTo - rotationFrom) * Ease.CubeIn(p);
                yield return null;
            }
            alpha = 0f;
            Visible = false;
        }

        private void BeforeRender()
        {
            // The target is created even while hidden, so it already exists on the first visible
            // frame.
            if (target == null)
            {
                target = VirtualContent.CreateRenderTarget("postcard2", Texture.Width, Texture.Height);
            }
            if (Visible)
            {
                // The target is only redrawn while the card is visible.
                Engine.Graphics.GraphicsDevice.SetRenderTarget(target);
                Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);
                Draw.SpriteBatch.Begin();
                PostcardRender();
                Draw.SpriteBatch.End();
            }
        }

        /// <summary>
        /// Draws in texture space from the target's top-left corner; subclasses call this and then
        /// draw on top.
        /// </summary>
        public virtual void PostcardRender()
        {
            Texture.Draw(Vector2.Zero);
            // Fills the first line with the save file's name. It falls back to the default file
            // label when there is no save or the current font cannot display the name.
            ActiveFont.Draw(Util.FormatWith(Util.DialogRawOrKey("bitsbolts_postcard_to_line1"), SaveData.Instance != null && Dialog.Language.CanDisplay(SaveData.Instance.Name) ? SaveData.Instance.Name : Util.DialogOrKey("FILE_DEFAULT")), new Vector2(66f, 45f), Vector2.Zero, Vector2.One * 0.6f, Color.Black * 0.7f);
            ActiveFont.Draw(Util.DialogNlOrKey("bitsbolts_postcard_to_line2"), new Vector2(68f, 85f), Vector2.Zero, Vector2.One * 0.6f, Color.Black * 0.7f);
        }

        public override void Render()
        {
            if (target != null)
            {
                // The origin is the target's center, so Position marks the card's center and the
                // rotation turns about it.
                Draw.SpriteBatch.Draw(target, Position, target.Bounds, Color.White * alpha, rotation, new Vector2(target.Width, target.Height) / 2f, scale, SpriteEffects.None, 0f);
            }
        }

        public override void Removed(Scene scene)
        {
            Dispose();
            base.Removed(scene);
        }

        public override void SceneEnd(Scene scene)
        {
            Dispose();
            base.SceneEnd(scene);
        }

        private void Dispose()
        {
            if (target != null)
            {
                target.Dispose();
            }
            // Nulling the field makes a second call harmless and lets BeforeRender create a new
            // target later.
            target = null;
        }
    }
}
