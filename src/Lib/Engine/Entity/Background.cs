/*
 * Draws an optional background display behind an entity. InitVisual requests an instance from the
 * descriptor's BackgroundUrl, and OnDisplayLoaded receives it, offsets it by BackgroundPadding and
 * sizes it to the entity's Area grown by the padding. Render then keeps it at the render position
 * plus the padding offset, and Dispose releases it.
 */
using Lib.Core.Process;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;

namespace Lib.Engine.Entity
{
    public class Background : Entity
    {
        private GfxDisplay mBackground;

        protected override void InitVisual()
        {
            BackgroundDescr descr = Descr as BackgroundDescr;
            // A null or empty URL skips the request, which leaves mBackground null, so Render and
            // MeshDispose do nothing.
            if (descr != null && descr.BackgroundUrl != null && descr.BackgroundUrl.Length > 0)
            {
                Gfx.Inst.createInstance(descr.BackgroundUrl, Call<GfxDisplay>.Make(OnDisplayLoaded));
            }
            base.InitVisual();
        }

        private void OnDisplayLoaded(GfxDisplay disp)
        {
            BackgroundDescr descr = Descr as BackgroundDescr;
            mBackground = disp;
            disp.SetPosition(descr.BackgroundPadding.Val.x, descr.BackgroundPadding.Val.y);
            disp.SetSize(Area.width + descr.BackgroundPadding.Val.width, Area.height + descr.BackgroundPadding.Val.height);
        }

        public void MeshDispose()
        {
            if (mBackground != null)
            {
                mBackground.Dispose();
                // Clearing the reference lets MeshDispose run again without a second dispose, and
                // stops Render from moving a disposed display.
                mBackground = null;
            }
        }

        public override void Dispose()
        {
            MeshDispose();
            base.Dispose();
        }

        public override void Render(float posX, float posY)
        {
            base.Render(posX, posY);
            if (mBackground != null)
            {
                BackgroundDescr descr = Descr as BackgroundDescr;
                mBackground.SetPosition(posX + descr.BackgroundPadding.Val.x, posY + descr.BackgroundPadding.Val.y);
            }
        }
    }
}
