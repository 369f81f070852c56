/*
 * Runs a separate scene's renderer each frame and draws its output over the card inside the card's
 * offscreen target.
 */
using Monocle;

namespace Bitsbolts.Ui
{
    public class SubrendererPostcard : Postcard
    {
        public Scene Subscene;
        public Renderer Subrenderer;

        public SubrendererPostcard(Scene subscene, Renderer subrenderer)
        {
            Subscene = subscene;
            Subrenderer = subrenderer;
        }

        public override void Update()
        {
            Subrenderer.Update(Subscene);
        }

        public override void PostcardRender()
        {
            base.PostcardRender();
            // This runs after the base card is drawn, so the scene lands on top.
            Subrenderer.BeforeRender(Subscene);
            Subrenderer.Render(Subscene);
            Subrenderer.AfterRender(Subscene);
        }
    }
}
