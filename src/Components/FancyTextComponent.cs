/*
 * Draws a FancyText.Text at a position, sizing its bounds from the text's measured line width and
 * height. Render picks per-line or whole-block justification.
 */
using Celeste;
using Monocle;
using Microsoft.Xna.Framework;
using MonoMod;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;

namespace Bitsbolts.Components {
    [Tracked(false)]
    public class FancyTextComponent : BoundedGraphicsComponent {
        public FancyText.Text Text;
        public bool JustifyPerLine;
        public Vector2 Justify;

        public FancyTextComponent(FancyText.Text text, Vector2 position, Vector2? justify = null, bool justifyPerLine = true) : base(true) {
            this.Text = text;
            this.Position = position;
            this.Size = new Vector2(FancyTextExt.CalcLinesWidth(this.Text), FancyTextExt.CalcLinesHeight(this.Text));
            this.JustifyPerLine = justifyPerLine;
            // The default justify of (0.5, 0) centers the text horizontally and anchors it at the
            // top.
            this.Justify = justify ?? new Vector2(0.5f, 0f);
        }

        public override void Render() {
            // With per-line justification, each line is aligned on its own rather than the text
            // being aligned as one block.
            if (this.JustifyPerLine) {
                this.Text.DrawJustifyPerLine(this.Position, this.Justify, this.Scale, 1f);
            } else {
                this.Text.Draw(this.Position, this.Justify, this.Scale, 1f);
            }
        }
    }
}
