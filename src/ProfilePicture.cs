/*
 * Shows a player's avatar on the UITexture of the same object. The player id comes either from a
 * context bind string or from a direct Init call, and the image is requested from AvatarLoader.
 * The callback applies the image only if it still matches the current id. An id of -1 means no
 * player, and the default avatar goes through the same callback with id -1.
 */
using System.Linq;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

[AddComponentMenu("Context/AvatarImageContext")]
public class PlayerProfilePicture : ContextBindComponent
{
        static Logger log = Log.GetLoggerForClass(typeof(PlayerProfilePicture));

        public int PlayerId { get { return mPlayerId; } }

        private UITexture mTex;

        private int mPlayerId = -1;
        public string BindString = string.Empty;

        public void Init(int id, bool force = false)
        {
                // Asking for the same id again does nothing unless force is set, so a rebind with
                // unchanged data does not fetch again.
                if (!force && mPlayerId == id)
                {
                        return;
                }

                // Shows the default image while the new avatar loads, so the previous player's
                // picture does not linger.
                if (mPlayerId != -1)
                        ResetToDefaultAvatar();

                mPlayerId = id;

                if(mTex == null)
                        mTex = gameObject.GetComponent<UITexture>();

                if (mTex != null)
                        Singleton<AvatarLoader>.Inst.GetAvatarImage(id, OnAvatarLoaded);
        }

        public void SetBindString(string value)
        {
                BindString = value;
                ForceFullRebind();
        }

        public override string GetBindString()
        {
                return BindString;
        }

        protected override void UpdateValue(Context context)
        {
                int id;
                // If the processed bind string is not an integer, the current avatar stays as it
                // is.
                if (int.TryParse(context.Process(BindString), out id))
                {
                        Init(id);
                }
                else
                {
                        log.Warn("could not parse id from context string: " + BindString);
                }
        }

        public void OnAvatarLoaded(int id, Texture2D tex)
        {
                log.Warn("Avatar received: " , id);
                // A negative id always passes, which is how the -1 call from ResetToDefaultAvatar
                // gets through. Any other mismatch is a late reply for an earlier player and is
                // dropped.
                if (mPlayerId == id || id < 0)
                {
                        mTex.mainTexture = tex;
                }
                else
                {
                        log.Warn("Expected avatar ", mPlayerId, " got ", id);
                }
        }

        public void ResetToDefaultAvatar()
        {
                Texture2D tex = Singleton<AvatarLoader>.Inst.DefaultAvatarImage;

                if (tex != null)
                {
                        OnAvatarLoaded(-1, tex);
                }
        }
}
