/*
 * Drives one group's tab: a button whose clicks are broadcast through a static event, a numbered
 * label and a background whose height tweens between solo and grouped sizes. The manager assigns
 * Group, toggles visibility with EnableTab and moves the anchors as cards change position. Before
 * a height tween, anchors switch to per-frame updates, and SetAnchorOnEnable switches them back to
 * updating on enable.
 */
using UnityEngine;

namespace Game.UIControllers.CombatHUD.Components
{
    public class CombatCardGroupTab : MonoBehaviour {
       
       public UIButton mButton;
       public UISprite mBGSprite;
       public UIWidget mWidget;
       public UILabel mGroupLabel;
       public TweenHeight mTweenHeight;
       public Color mDisabled;
	   public UIWidget mLabelWidget;
       public UIWidget mNumContainerWidget;
       
       private CombatCardGroupManager.GROUPS mGroup;
       private EventDelegate mTabClicked;
       
       public string mSmallTabSprite = "ui_button_tab_combatcard_small";
       public string mLargeTabSprite = "ui_button_tab_combatcard_large";
       
       public CombatCardGroupManager.GROUPS Group
       {
           get
            {
               return mGroup;
            }
           set
           {
               mGroup = value;
               // The label is one-based: FIRST (0) shows "1" and SIXTH (5) shows "6".
               mGroupLabel.text = ((int)value + 1).ToString();
           }
       }
       
       public delegate void OnCombatCardTabClicked(CombatCardGroupManager.GROUPS group);
       /// <summary>
       /// The event is static, so one subscriber hears clicks from every tab and tells them apart
       /// by the group passed in.
       /// </summary>
       public static event OnCombatCardTabClicked onCombatCardTabClicked;

       void Start() 
       {
           // The delegate targets the method by its name string, so renaming OnTabClicked breaks
           // the hook; it is kept in a field so OnDestroy removes that same instance.
           mTabClicked = new EventDelegate(this, "OnTabClicked");
           mButton.onClick.Add(mTabClicked);
       }
       
       public void UpdateLeftMostAnchorTarget(Transform t){
           mWidget.leftAnchor.target = t;
           // Resetting and updating right away makes the new target take effect without waiting
           // for the next anchor pass.
           mWidget.ResetAnchors();
           mWidget.UpdateAnchors();
       }
       
       public void UpdateRightMostAnchorTarget(Transform t){
           mWidget.rightAnchor.target = t;
           mWidget.ResetAnchors();
           mWidget.UpdateAnchors();
       }
       
       void OnDestroy()
       {
           mButton.onClick.Remove(mTabClicked);
       }
       
       public void UpdateHeightForSoloGroups(bool solo){
           // Anchors go to per-frame updates first, so widgets anchored to this tab follow its
           // height while the tween runs.
           SetAnchorOnUpdate();
           OnTweenStart(solo);
           if(solo){
               // Solo plays the tween backward toward its start height, grouped plays it forward,
               // and the sprite is swapped before either.
               mTweenHeight.PlayReverse();
           }else{   
               mTweenHeight.PlayForward();
           }
       }

       public void EnableTab(bool enable){
           // Hiding works through alpha, not by deactivating the GameObject, so the tab keeps its
           // place and anchors while the button stops taking clicks.
           mButton.enabled = enable;    
           if(!enable){
               mBGSprite.alpha = 0;
               mGroupLabel.alpha = 0;
           }else{
               mBGSprite.alpha = 1;
               mGroupLabel.alpha = 1;
           }
       }
       
       void OnTweenStart(bool solo){
           if(solo){
               mBGSprite.spriteName = mSmallTabSprite;    
           }else{
               mBGSprite.spriteName = mLargeTabSprite;    
           }
       }
       
       void OnTabClicked()
       {
          if(onCombatCardTabClicked != null){
              onCombatCardTabClicked(this.mGroup);
          }
       }
       
	   public void SetAnchorOnUpdate()
      {
         if (mWidget != null)
         {
            mWidget.updateAnchors = UIRect.AnchorUpdate.OnUpdate;
         }
         if (mLabelWidget != null)
         {
            mLabelWidget.updateAnchors = UIRect.AnchorUpdate.OnUpdate;
         }
         if (mNumContainerWidget != null)
         {
            mNumContainerWidget.updateAnchors = UIRect.AnchorUpdate.OnUpdate;
         }
      }

      public void SetAnchorOnEnable()
      {
         if (mWidget != null)
         {
            mWidget.updateAnchors = UIRect.AnchorUpdate.OnEnable;
         }
         if (mLabelWidget != null)
         {
            mLabelWidget.updateAnchors = UIRect.AnchorUpdate.OnEnable;
            // Here the label and number container refresh their anchors at once, but mWidget only
            // gets its mode changed.
            mLabelWidget.UpdateAnchors();
         }
         if (mNumContainerWidget != null)
         {
            mNumContainerWidget.updateAnchors = UIRect.AnchorUpdate.OnEnable;
            mNumContainerWidget.UpdateAnchors();
         }
      }
   }
}
