/*
 * Shows a descriptor-loaded bitmap in the attached UITexture. UpdateValue processes PathValue
 * through the Context and appends Suffix to form DescriptorURL. Setting a different URL asks
 * DescrManager to load it, and OnTextureLoad builds a hidden GfxSprite whose atlas texture is
 * passed to SetTexture. Update then watches that atlas and calls SetTexture again whenever its
 * texture object differs from the one shown. mCheckForUpdates stays false while a load is pending,
 * so Update does not reapply the previous sprite.
 */
using UnityEngine;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics.Display;

[RequireComponent(typeof(UITexture))]
[AddComponentMenu("Context/NGUI Texture Loader Component")]
public class NGUITextureComponent : ContextBindComponent
{
    public bool UpdateNow;
    public string Suffix = "/vis_normal.txt";
    public string PathValue;
    public enum ScaleType
    {
        Width,
        Height,
        None
    }
    public ScaleType ScalingMethod;

    [SerializeField]
    private string mDescriptorURL = string.Empty;
    private UITexture mTexture;
    private int mStartHeight;
    private int mStartWidth;
    private bool mCheckForUpdates = false;
    private GfxSprite mGFXSprite;

    public string DescriptorURL
    {
        get
        {
            return mDescriptorURL;
        }
        set
        {
            // Only an actual change starts a load, so repeated rebinds to the same path do
            // nothing.
            if (mDescriptorURL != value)
            {
                mDescriptorURL = value;
                LoadDescriptorTexture();
            }
        }
    }

    /// <summary>
    /// A URL serialized with the component is loaded at Awake.
    /// </summary>
    protected override void Awake()
    {
        if (DescriptorURL != string.Empty)
        {
            LoadDescriptorTexture();
        }
    }

    protected override void OnDestroy()
    {
        mCheckForUpdates = false;
        Lib.Core.Process.Disposable.SafeDispose(ref mGFXSprite);

        base.OnDestroy();
    }

    private void LoadDescriptorTexture()
    {
        mCheckForUpdates = false;
        Singleton<DescrManager>.Inst.Load(DescriptorURL, Call<Descr>.Make(OnTextureLoad));
    }

    private void OnTextureLoad(Descr d)
    {
        var texture = d as BitmapDescr;
        if(texture != null)
        {
            // The previous sprite is disposed before the new one replaces it; a loaded descriptor
            // that is not a BitmapDescr leaves the current texture in place.
            Lib.Core.Process.Disposable.SafeDispose(ref mGFXSprite);
            mGFXSprite = texture.CreateDisplay() as GfxSprite;
            mGFXSprite.Visible = false;
            SetTexture(mGFXSprite.SpriteAtlasInstance.TextureAtlas.AtlasBase.Texture);
            mCheckForUpdates = true;
        }
    }

    private void SetTexture(Texture t)
    {
        // The first call records the widget's starting size, which the scaling modes keep as their
        // fixed side.
        if (mTexture == null)
        {
            mTexture = GetComponent<UITexture>();
            mStartHeight = mTexture.height;
            mStartWidth = mTexture.width;
        }


        mTexture.mainTexture = t;
        AtlasDescr.SpriteInfo info = mGFXSprite.AtlasInfo.GetInfo(0);
        // The UVs take the sprite's region from the top-left of the atlas: with Umax 0.5 and Vmax
        // 0.75 the rect is x 0, y 0.25, width 0.5, height 0.75.
        mTexture.uvRect = new Rect(0f, 1 - info.Vmax, info.Umax, info.Vmax);

        // Height keeps the recorded height and scales the width by the same ratio; e.g. a start
        // height of 200 and a 50x100 sprite give ratio 2 and width 100. Width does the same with
        // the sides swapped, and None uses the sprite's own size.
        if (ScalingMethod == ScaleType.Height)
        {
            float ratio = mStartHeight / info.Height;

            mTexture.height = mStartHeight;
            mTexture.width = (int)(info.Width * ratio);
        }
        else if (ScalingMethod == ScaleType.Width)
        {
            float ratio = mStartWidth / info.Width;

            mTexture.height = (int)(info.Height * ratio);
            mTexture.width = mStartWidth;
        }
        else
        {
            mTexture.height = (int)info.Height;
            mTexture.width = (int)info.Width;
        }
    }

    public override string GetBindString()
    {
        return PathValue;
    }

    protected override void UpdateValue(Context context)
    {
        string value = context.Process(PathValue);
        value = StringUtil.EmptyStringBuilder.Append(value).Append(Suffix).ToString();
        DescriptorURL = value;
    }

    private void Update()
    {
        if (mCheckForUpdates && mGFXSprite != null && mTexture != null && mGFXSprite.SpriteAtlasInstance != null && mGFXSprite.SpriteAtlasInstance.TextureAtlas != null &&
            mGFXSprite.SpriteAtlasInstance.TextureAtlas.AtlasBase != null && mGFXSprite.SpriteAtlasInstance.TextureAtlas.AtlasBase.Texture != null &&
            mGFXSprite.SpriteAtlasInstance.TextureAtlas.AtlasBase.Texture != mTexture.mainTexture)
        {
            SetTexture(mGFXSprite.SpriteAtlasInstance.TextureAtlas.AtlasBase.Texture);
        }
    }
}
