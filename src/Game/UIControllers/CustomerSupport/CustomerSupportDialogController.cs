/*
 * Runs the customer support form, which collects an email address, a subject, a description and a
 * category. On send it checks the fields, builds a request object, serializes it to JSON and posts
 * it to the configured support URL. Update is turned on only while that post is pending. It polls
 * each frame, swaps the wait and normal UI roots, and then parses the reply to show a success or
 * failure popup. The category is picked from a separately loaded popup, which calls back into this
 * dialog to replace CurrentSupportCategory and its label.
 */
using System.Collections.Generic;
using System.Text;

using Game.Descriptor.Framework;
using Game.Entity;
using Game.UIControllers.CustomerSupport.Data;

using Lib.Core.Logging;
using Lib.Core.Logging.Targets;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.Utils;

using MiniJSON;

using UnityEngine;


namespace Game.UIControllers.CustomerSupport
{
    public sealed class CustomerSupportDialogController : DialogController
    {
        private static Logger log = Log.GetLoggerForClass(typeof(CustomerSupportDialogController));

        [SerializeField]
        private UILabel    CategoryLabel    = null;

        [SerializeField]
        private UIInput    EmailLabel       = null;
        [SerializeField]
        private string     EmailWatermark   = null;

        [SerializeField]
        private UIInput    SubjectLabel     = null;
        [SerializeField]
        private string     SubjectWatermark = null;

        [SerializeField]
        private UIInput    DescriptionLabel     = null;
        [SerializeField]
        private string     DescriptionWatermark = null;

        /// <summary>
        /// Awake reads this category's DisplayName and the send check reads its SupportCode, so it
        /// must be assigned in the prefab.
        /// </summary>
        [SerializeField]
        private CSSupportCategory CurrentSupportCategory = null;

        /// <summary>
        /// The wait roots are shown while a post is in flight, and the normal roots are shown
        /// otherwise.
        /// </summary>
        [SerializeField]
        private GameObject[] RootWaitState = null;

        [SerializeField]
        private GameObject[] RootNormalState = null;

        /// <summary>
        /// When this is set, a successful send also closes the form after the success popup.
        /// </summary>
        [SerializeField]
        private bool CloseOnComplete = false;


        /// <summary>
        /// Set while the category popup is loading, so repeated clicks queue it only once.
        /// </summary>
        private bool mLoadingCategoryPopup = false;
        /// <summary>
        /// Non-null only while a post is pending, and Update uses null as its signal to switch
        /// itself off.
        /// </summary>
        private WWW mPostRequest;


        protected override void Awake()
        {
            base.Awake();

            //Set up labels.
            CategoryLabel.text = Context.Root.Process(CurrentSupportCategory.DisplayName);

            EmailLabel.defaultText       = Context.Root.Process(EmailWatermark);
            SubjectLabel.defaultText     = Context.Root.Process(SubjectWatermark);
            DescriptionLabel.defaultText = Context.Root.Process(DescriptionWatermark);

            // Fills in the email from the player settings when they are available, and leaves the
            // field as it is otherwise.
            FrameworkPlayerSettingsDescr fpDescr = Singleton<RootView>.Inst.FrameworkPlayerSettings;
            if (fpDescr != null)
            {
                EmailLabel.value = fpDescr.Email;
            }
        }


        private void Update()
        {
            // With nothing pending, this also switches off the first Update after the component
            // starts enabled, and it restores the normal UI.
            if (mPostRequest == null)
            {
                enabled = false;
                EnableWaitState(false);
            }
            else if (mPostRequest.isDone)
            {
                EnableWaitState(false);
                if (string.IsNullOrEmpty(mPostRequest.error))
                {
                    string result = mPostRequest.text;
                    // The request is cleared before parsing, so nothing that ProcessResponse
                    // triggers sees a stale request.
                    mPostRequest = null;
                    ProcessResponse(result);
                }
                else
                {
                    // A transport error skips response parsing entirely and goes straight to the
                    // failure popup.
                    log.Remote("ERROR.CustomerSupport.FailedPost", 
                               "Support request post returned an error: ",
                               mPostRequest.error);

                    //Dispatch failed response.
                    Singleton<RootView>.Inst.AddPopupDialog("CS_FAILED", "[/s.dialog_mr_title]", "[/s.customer_support_failed]",
                                                            GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue), null, true, false,
                                                            "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
                }

                // Polling stops once the request has finished, whichever way it went.
                enabled = false;
                mPostRequest = null;
            }
        }


        private void ProcessResponse(string response)
        {
            log.Info("Support Request Response: ", response);

            Dictionary<string, object> json = null;

            try
            {
                // The catch covers both text that cannot be parsed and a top-level JSON value
                // whose cast to a dictionary fails; both count as failure.
                json = (Dictionary<string, object>)Json.Deserialize(response);
            }
            catch (System.Exception ex)
            {
                log.Remote("ERROR.CustomerSupport.ParseResponse",
                           "Failed processing response from customer support API: ", ex);
                json = null;
            }

            // Success needs a "success" key whose value parses as true; a missing key leaves it
            // false and gives the failure popup.
            bool success = false;
            if (json != null)
            {
                object oSuccess;
                if (json.ContainsKey("success"))
                {
                    oSuccess = json["success"];
                    success  = ParseJsonBoolean("ERROR.CustomerSupport.ParseSuccess", "success", oSuccess, false);
                }

                if (!success)
                {
                    object message;
                    if (json.TryGetValue("message", out message))
                    {
                        log.Remote("ERROR.CustomerSupport.FailedRequest", "Failed customer support request: ", message);
                    }
                    else
                    {
                        log.Remote("ERROR.CustomerSupport.FailedRequest", "Failed customer support request with no msg");
                    }
                }
                else //Also check if there is explicitly an error.
                {
                    object oError;
                    if (json.TryGetValue("error", out oError))
                    {
                        bool fail = ParseJsonBoolean("ERROR.CustomerSupport.ParseError", "error", oError, false);
                        if (fail)
                        {
                            object message;
                            if (json.TryGetValue("message", out message))
                            {
                                log.Remote("ERROR.CustomerSupport.GeneralError", "Request was successful but error returned: ", message);
                            }
                            else
                            {
                                log.Remote("ERROR.CustomerSupport.GeneralError", "Request was successful but error parameter is true");
                            }
                        }
                    }
                }
            }

            //Clear fields + dispatch successful response.
            if (success)
            {
                // Subject and description are cleared after a successful send, and the email is
                // kept for the next request.
                SubjectLabel.value     = string.Empty;
                DescriptionLabel.value = string.Empty;

                //Dispatch successful response.
                Singleton<RootView>.Inst.AddPopupDialog("CS_SUCCESS", "[/s.dialog_mr_title]", "[/s.customer_support_send_success]",
                                                        GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue), null, true, false,
                                                        "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");

                if (CloseOnComplete)
                {
                    Close();
                }
            }
            else
            {
                //Dispatch failed response.
                Singleton<RootView>.Inst.AddPopupDialog("CS_FAILED", "[/s.dialog_mr_title]", "[/s.customer_support_failed]",
                                                        GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue), null, true, false,
                                                        "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
            }
        }


        /// <summary>
        /// Turns a JSON value into a bool. A bool is returned as is. A string goes through
        /// bool.TryParse, so "True" and "false" both work, and any other text gives defaultValue
        /// and a log entry. An int is true only when it is 1, so 1 gives true and 2 gives false.
        /// Null and any other type are logged and give defaultValue.
        /// </summary>
        private bool ParseJsonBoolean(string remoteType, string booleanName, object data, bool defaultValue)
        {
            if (data is bool)
            {
                return (bool)data;
            }
            else if (data is string)
            {
                bool success;
                if (!bool.TryParse((string)data, out success))
                {
                    success = defaultValue;
                    log.Remote(remoteType, "Failed parsing ", booleanName, " string: ", data);
                }
                return success;
            }
            else if (data is int)
            {
                return (int)data == 1;
            }

            log.Remote(remoteType, "Unable to parse ", booleanName, " type: ", data == null ? "null" : data.GetType().FullName, 
                                   ", Data: ", data);
            return defaultValue;
        }


        /// <summary>
        /// Null entries in either array are skipped.
        /// </summary>
        private void EnableWaitState(bool waiting)
        {
            foreach (GameObject waitStateRoot in RootWaitState)
            {
                if (waitStateRoot != null)
                {
                    waitStateRoot.SetActive(waiting);
                }
            }

            foreach (GameObject normalStateRoot in RootNormalState)
            {
                if (normalStateRoot != null)
                {
                    normalStateRoot.SetActive(!waiting);
                }
            }

            // While waiting, the dialog cannot be dismissed, so the pending post keeps its Update
            // polling until it ends.
            IsDismissable = !waiting;
        }

        //========================[ Button Callbacks ]========================//

        public void OnSendSupportRequestClick()
        {
            // The email check is loose: it needs an "@", a "." and at least 4 characters. For
            // example "a@b." passes, while "a@bc" fails because it has no dot.
            string email = EmailLabel.value;
            if (string.IsNullOrEmpty(email) || !email.Contains("@") || !email.Contains(".") || email.Length < 4)
            {
                //Display missing email message.
                DisplayMissingInfoMessage("[/s.customer_support_missing_email]");
                return;
            }

            // The fields are checked in order (email, category, subject, description), and the
            // first one missing shows its message and stops the send.
            if (string.IsNullOrEmpty(CurrentSupportCategory.SupportCode))
            {
                //Display missing category message.
                DisplayMissingInfoMessage("[/s.customer_support_missing_category]");
                return;
            }

            // The text is trimmed, so a subject of only spaces counts as missing; the trimmed text
            // is also what gets sent.
            string subject = SubjectLabel.value.Trim();
            if (string.IsNullOrEmpty(subject))
            {
                //Display missing subject message.
                DisplayMissingInfoMessage("[/s.customer_support_missing_subject]");
                return;
            }

            string description = DescriptionLabel.value.Trim();
            if (string.IsNullOrEmpty(description))
            {
                //Display missing description message.
                DisplayMissingInfoMessage("[/s.customer_support_missing_description]");
                return;
            }


            // The device context supplies the operating system string and is also attached whole
            // as the device info.
            BugContext bugContext = BugContext.Create();

            //Build Support Request Data
            //=============================================//
            CSSupportRequestData requestData = new CSSupportRequestData()
            {
                Email = email,
                Name  = Context.Root.Process("[/instances.base.PlayerInfo.name]"),
                Game  = "vc",
                Subject = subject,
                Description = description,
                Category = CurrentSupportCategory.SupportCode,
                Extra  = new CSSupportRequestExtraData()
                {
                    UserId = Singleton<Config>.Inst.USER_ID,
                    IsMobileDevice = true,
                    OperatingSystem = bugContext.os,
                    Planet = Singleton<RootView>.Inst.HomePlanet,
                    Sector = Singleton<RootView>.Inst.HomeSector,
                    DeviceInfo      = bugContext,
                    PreviousErrors  = HockeyAppLogTarget.GetPreviousErrors()
                }
            };
            // The JSON key names come from the JsonProperty attributes on the request data
            // classes.
            string requestDataJson = JSONUtils.Serialize(requestData);
            log.Info("Sending support request: ", requestDataJson);
            //=============================================//


            //Form Web Request
            //=============================================//
            var headers = new Dictionary<string,string>() {
                                 { "Content-Type", "application/json" }
                          };

            // The order matters: Update is turned on and the wait UI shown before the request
            // object exists, and Update then treats a non-null mPostRequest as pending.
            enabled = true; //Turn on Update() so we can monitor the callback.
            EnableWaitState(true);
            // Passing a body makes WWW send a POST with the UTF-8 JSON bytes and the JSON
            // content-type header.
            mPostRequest = new WWW(Singleton<Config>.Inst.SUPPORT_API_URL, Encoding.UTF8.GetBytes(requestDataJson), headers);
            //=============================================//
        }


        /// <summary>
        /// Every missing-field message uses the same popup id and title; only the description text
        /// differs.
        /// </summary>
        private void DisplayMissingInfoMessage(string description)
        {
            Singleton<RootView>.Inst.AddPopupDialog("CS_EMAIL_FAIL", "[/s.dialog_atkv_title]", description, 
                                                    GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue), null, true, false,
                                                    "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
        }


        public void ShowCategoryPopup()
        {
            if (mLoadingCategoryPopup) return;
            mLoadingCategoryPopup = true;

            // The dialog is queued on the primary sub-dialog layer, and OnCategoryPopupLoaded runs
            // once its prefab is loaded.
            Singleton<UIManager>.Inst.QueueDialog("Control Settings Popup", 
                                                  "UIAssets/Prefabs/CustomerSupport/CSCategoryPopup.prefab",
                                                  Call<GameObject>.Make(OnCategoryPopupLoaded), 
                                                  RootView.LAYER_PRIMARY_SUB_DIALOGS);
        }


        private void OnCategoryPopupLoaded(GameObject obj)
        {
            // The loading flag is cleared here, so a new popup can be requested once this one has
            // loaded.
            mLoadingCategoryPopup = false;

            CustomerSupportCategoryPopupController controller = obj.GetComponent<CustomerSupportCategoryPopupController>();
            if (controller != null)
            {
                // The popup reports the chosen category through OnCategorySelected.
                controller.Init(Call<CSSupportCategory>.Make(OnCategorySelected));
            }
        }


        private void OnCategorySelected(CSSupportCategory categoryType)
        {
            CurrentSupportCategory = categoryType;
            // The label is refreshed from the new category, the same way Awake sets it up.
            CategoryLabel.text = Context.Root.Process(CurrentSupportCategory.DisplayName);
        }
    }
}
