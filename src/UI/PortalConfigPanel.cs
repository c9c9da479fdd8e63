/*
 * Builds and drives one modal panel under Jotunn's front GUI canvas for editing a portal's tag,
 * password and outbound destination. Initialize creates a single handler object whose Awake builds
 * every widget hidden. Show reads the portal's stored record, lays the widgets out according to
 * the password, target-selection and energy settings, fills the fields and the destination list,
 * then opens the panel and blocks game input. While the panel is open, UpdateStatus refreshes the
 * distance, energy, weight and warning lines and enables or disables Save. Saving writes through
 * PortalDataManager and closes the panel; Escape or Cancel closes it without saving.
 */
using Jotunn.Managers;
using PortalTweaks.Configuration;
using PortalTweaks.Data;
using PortalTweaks.Energy;
using PortalTweaks.Patches;
using PortalTweaks.StatusEffects;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PortalTweaks.UI
{
    public class PortalConfigPanel : MonoBehaviour
    {
        /// <summary>
        /// Set both by Initialize and by Awake; Initialize checks it so a second handler object is
        /// never created.
        /// </summary>
        public static PortalConfigPanel Instance { get; private set; }

        // Panel structural elements
        private GameObject _rootPanel;
        /// <summary>
        /// Resized in Show so the panel height fits whichever rows are visible.
        /// </summary>
        private RectTransform _rootRect;
        /// <summary>
        /// Portal being edited; Hide sets it to null, and UpdateStatus and OnSaveClicked treat null
        /// as nothing to work on.
        /// </summary>
        private TeleportWorld _currentPortal;

        // UI Widgets
        private Text _titleText;

        // Tag Elements
        private Text _tagLabel;
        private InputField _tagInput;

        // Password Elements
        private Text _passLabel;
        private InputField _passwordInput;

        // Target Dropdown Elements
        private Text _targetLabel;
        private Dropdown _targetDropdown;

        // Outbound Password Field
        private Text _outPassLabel;
        private InputField _outboundPasswordInput;

        // Info Text Elements
        private Text _distanceText;
        private Text _energyText;
        private Text _weightText;
        private Text _statusText;
        /// <summary>
        /// Accumulates frame time while the panel is open and resets on each refresh.
        /// </summary>
        private float _uiUpdateTimer;

        // Action Buttons
        private Button _saveButton;
        private Button _cancelButton;

        // Cached list of matching portals
        private List<PortalInfo> _availablePortals = new List<PortalInfo>();

        /// <summary>
        /// Does nothing if Jotunn's GUI is not ready yet, so it can be called again later;
        /// AddComponent runs Awake, which builds the widgets.
        /// </summary>
        public static void Initialize()
        {
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
            {
                return;
            }

            if (Instance != null)
            {
                return;
            }

            GameObject uiHandler = new GameObject("PortalTweaks_UIHandler");
            // Passing false keeps the local transform instead of preserving a world position.
            uiHandler.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            Instance = uiHandler.AddComponent<PortalConfigPanel>();
        }

        private void Awake()
        {
            Instance = this;
            BuildUI();
        }

        /// <summary>
        /// Work happens only while the panel is visible; Escape closes it and skips that frame's
        /// refresh.
        /// </summary>
        private void Update()
        {
            // Close if user hits ESC
            if (_rootPanel != null && _rootPanel.activeSelf)
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    Hide();
                    return;
                }

                // Periodic live distance/cost refresh
                _uiUpdateTimer += Time.deltaTime;
                // Refreshes about four times a second; at 60 fps that is once every 15 frames.
                if (_uiUpdateTimer >= 0.25f)
                {
                    _uiUpdateTimer = 0f;
                    UpdateStatus();
                }
            }
        }

        /// <summary>
        /// Creates every widget at fixed two-column positions and hides the root; Show repositions
        /// and resizes them each time it opens. If the GUI is not ready, _rootPanel stays null and
        /// Show will call this again.
        /// </summary>
        private void BuildUI()
        {
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
            {
                return;
            }

            // Root woodpanel
            _rootPanel = GUIManager.Instance.CreateWoodpanel(
                transform,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                580f,
                360f,
                true
            );
            // Kept so Show can set the panel size after computing the visible rows.
            _rootPanel.name = "PortalTweaks_ConfigPanel";
            _rootRect = _rootPanel.GetComponent<RectTransform>();

            // Header Title
            GameObject titleObj = GUIManager.Instance.CreateText(
                "PORTAL CONFIGURATION",
                _rootPanel.transform,
                new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f),
                new Vector2(0f, -25f),
                GUIManager.Instance.AveriaSerifBold,
                19,
                GUIManager.Instance.ValheimOrange,
                true,
                Color.black,
                400f,
                28f,
                false
            );
            _titleText = titleObj.GetComponent<Text>();
            _titleText.alignment = TextAnchor.MiddleCenter;

            // Left column: Tag configurations
            _tagLabel = CreateTextElement("Portal Tag", new Vector2(-140f, -55f), 250f);
            GameObject tagFieldObj = GUIManager.Instance.CreateInputField(
                _rootPanel.transform,
                new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f),
                new Vector2(-140f, -85f),
                InputField.ContentType.Standard,
                "Enter portal tag...",
                15,
                250f,
                32f
            );
            _tagInput = tagFieldObj.GetComponent<InputField>();

            // Right column: Password configurations
            _passLabel = CreateTextElement("Portal Password", new Vector2(140f, -55f), 250f);
            GameObject passFieldObj = GUIManager.Instance.CreateInputField(
                _rootPanel.transform,
                new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f),
                new Vector2(140f, -85f),
                InputField.ContentType.Standard,
                "None (Unprotected)",
                15,
                250f,
                32f
            );
            _passwordInput = passFieldObj.GetComponent<InputField>();

            // Destinations Dropdown selection panel
            _targetLabel = CreateTextElement("Outbound Destination", new Vector2(-140f, -125f), 250f);
            GameObject dropObj = GUIManager.Instance.CreateDropDown(
                _rootPanel.transform,
                new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f),
                new Vector2(-140f, -155f),
                14,
                250f,
                32f
            );
            _targetDropdown = dropObj.GetComponent<Dropdown>();
            // The index argument is ignored; UpdateStatus reads the dropdown value itself.
            _targetDropdown.onValueChanged.AddListener((int _) => { UpdateStatus(); });

            _outPassLabel = CreateTextElement("Destination Password", new Vector2(140f, -125f), 250f);
            GameObject outPassObj = GUIManager.Instance.CreateInputField(
                _rootPanel.transform,
                new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f),
                new Vector2(140f, -155f),
                InputField.ContentType.Standard,
                "Password for target...",
                15,
                250f,
                32f
            );
            _outboundPasswordInput = outPassObj.GetComponent<InputField>();
            // Typing a destination password re-runs the password check at once instead of waiting
            // for the timer.
            _outboundPasswordInput.onValueChanged.AddListener((string _) => { UpdateStatus(); });

            // Detailed info and warnings lines
            GameObject distObj = GUIManager.Instance.CreateText(
                "",
                _rootPanel.transform,
                new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f),
                new Vector2(0f, -198f),
                GUIManager.Instance.AveriaSerif,
                14,
                Color.white,
                true,
                Color.black,
                520f,
                22f,
                false
            );
            _distanceText = distObj.GetComponent<Text>();
            _distanceText.alignment = TextAnchor.MiddleCenter;

            GameObject energyObj = GUIManager.Instance.CreateText(
                "",
                _rootPanel.transform,
                new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f),
                new Vector2(0f, -220f),
                GUIManager.Instance.AveriaSerif,
                14,
                Color.white,
                true,
                Color.black,
                520f,
                22f,
                false
            );
            _energyText = energyObj.GetComponent<Text>();
            _energyText.alignment = TextAnchor.MiddleCenter;

            GameObject weightObj = GUIManager.Instance.CreateText(
                "",
                _rootPanel.transform,
                new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f),
                new Vector2(0f, -220f),
                GUIManager.Instance.AveriaSerif,
                14,
                Color.white,
                true,
                Color.black,
                520f,
                22f,
                false
            );
            _weightText = weightObj.GetComponent<Text>();
            _weightText.alignment = TextAnchor.MiddleCenter;

            GameObject statusObj = GUIManager.Instance.CreateText(
                "",
                _rootPanel.transform,
                new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f),
                new Vector2(0f, -244f),
                GUIManager.Instance.AveriaSerif,
                14,
                Color.yellow,
                true,
                Color.black,
                520f,
                22f,
                false
            );
            _statusText = statusObj.GetComponent<Text>();
            _statusText.alignment = TextAnchor.MiddleCenter;

            // Save / Cancel Action Bar
            GameObject btnSaveObj = GUIManager.Instance.CreateButton(
                "Save & Connect",
                _rootPanel.transform,
                new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f),
                new Vector2(-80f, -288f),
                140f,
                36f
            );
            _saveButton = btnSaveObj.GetComponent<Button>();
            _saveButton.onClick.AddListener(OnSaveClicked);

            GameObject btnCancelObj = GUIManager.Instance.CreateButton(
                "Cancel",
                _rootPanel.transform,
                new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f),
                new Vector2(80f, -288f),
                140f,
                36f
            );
            _cancelButton = btnCancelObj.GetComponent<Button>();
            _cancelButton.onClick.AddListener(Hide);

            // Stays hidden until Show opens it.
            _rootPanel.SetActive(false);
        }

        /// <summary>
        /// Makes a left-aligned, 24-unit-tall label anchored to the top centre of the root panel;
        /// it needs _rootPanel to exist already.
        /// </summary>
        private Text CreateTextElement(string text, Vector2 pos, float width)
        {
            GameObject txtObj = GUIManager.Instance.CreateText(
                text,
                _rootPanel.transform,
                new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f),
                pos,
                GUIManager.Instance.AveriaSerif,
                14,
                Color.white,
                true,
                Color.black,
                width,
                24f,
                false
            );
            Text comp = txtObj.GetComponent<Text>();
            comp.alignment = TextAnchor.MiddleLeft;
            return comp;
        }

        /// <summary>
        /// Returns silently, leaving the panel hidden and input unblocked, when the portal is null,
        /// its net view is invalid or no stored record is read from its ZDO.
        /// </summary>
        public void Show(TeleportWorld portal)
        {
            if (_rootPanel == null)
            {
                BuildUI();
            }

            _currentPortal = portal;
            if (_currentPortal == null || _rootPanel == null || _rootRect == null)
            {
                return;
            }

            ZNetView view = _currentPortal.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }

            var info = PortalDataManager.FromZDO(view.GetZDO());
            if (info == null)
            {
                return;
            }

            if (_titleText != null)
            {
                _titleText.text = ModConfig.IsStonePortal(_currentPortal) ? "STONE PORTAL CONFIGURATION" : "PORTAL CONFIGURATION";
            }

            // 1. Determine layout dimensions & properties
            bool showPass = ModConfig.EnablePasswordSystem.Value;
            bool showDropdown = ModConfig.EnableTargetSelectionUI.Value;

            float panelWidth;
            float contentWidth;
            float inputXOffset;

            // With passwords on, two 250-wide columns sit at x = -140 and x = 140 on a 580-wide
            // panel; otherwise a single 290-wide column is centred on a 380-wide panel.
            if (showPass)
            {
                panelWidth = 580f;
                inputXOffset = -140f;
                contentWidth = 250f;
            }
            else
            {
                panelWidth = 380f;
                inputXOffset = 0f;
                contentWidth = 290f;
            }

            // Update Tag Column position & size
            SetPosAndSize(_tagLabel?.rectTransform, new Vector2(inputXOffset, -55f), contentWidth, 24f);
            SetPosAndSize(_tagInput?.GetComponent<RectTransform>(), new Vector2(inputXOffset, -85f), contentWidth, 32f);

            // Configure Pass element visibility and positions
            _passLabel?.gameObject.SetActive(showPass);
            _passwordInput?.gameObject.SetActive(showPass);
            if (showPass)
            {
                SetPosAndSize(_passLabel?.rectTransform, new Vector2(140f, -55f), 250f, 24f);
                SetPosAndSize(_passwordInput?.GetComponent<RectTransform>(), new Vector2(140f, -85f), 250f, 32f);
            }

            // Configure Target Dropdown column position & size
            _targetLabel?.gameObject.SetActive(showDropdown);
            _targetDropdown?.gameObject.SetActive(showDropdown);
            if (showDropdown)
            {
                SetPosAndSize(_targetLabel?.rectTransform, new Vector2(inputXOffset, -125f), contentWidth, 24f);
                SetPosAndSize(_targetDropdown?.GetComponent<RectTransform>(), new Vector2(inputXOffset, -155f), contentWidth, 32f);
            }

            // Configure Outbound Pass column visibility
            bool showOutPass = showPass && showDropdown;
            _outPassLabel?.gameObject.SetActive(showOutPass);
            _outboundPasswordInput?.gameObject.SetActive(showOutPass);
            if (showOutPass)
            {
                SetPosAndSize(_outPassLabel?.rectTransform, new Vector2(140f, -125f), 250f, 24f);
                SetPosAndSize(_outboundPasswordInput?.GetComponent<RectTransform>(), new Vector2(140f, -155f), 250f, 32f);
            }

            // 2. Dynamically assign row offsets and visibility for info lines
            float currentY = showDropdown ? -198f : -128f;

            // Distance Text
            _distanceText?.gameObject.SetActive(showDropdown);
            if (showDropdown && _distanceText != null)
            {
                // Line width is the panel width minus a 20-unit margin on each side, so 540 or
                // 340.
                SetPosAndSize(_distanceText.rectTransform, new Vector2(0f, currentY), panelWidth - 40f, 22f);
                currentY -= 22f;
            }

            // Energy Text
            bool showEnergy = ModConfig.EnableEnergySystem.Value;
            _energyText?.gameObject.SetActive(showEnergy);
            if (showEnergy && _energyText != null)
            {
                SetPosAndSize(_energyText.rectTransform, new Vector2(0f, currentY), panelWidth - 40f, 22f);
                currentY -= 22f;
            }

            // Weight Text (Always shown as informational capacity tracker)
            if (_weightText != null)
            {
                SetPosAndSize(_weightText.rectTransform, new Vector2(0f, currentY), panelWidth - 40f, 22f);
                currentY -= 22f;
            }

            // Warning Alerts Text (Always reserved)
            if (_statusText != null)
            {
                SetPosAndSize(_statusText.rectTransform, new Vector2(0f, currentY), panelWidth - 40f, 22f);
                // The extra 10 units beyond the 22-unit row height leave a gap above the buttons.
                currentY -= 32f;
            }

            // Action Buttons Row
            SetPosAndSize(_saveButton?.GetComponent<RectTransform>(), new Vector2(-80f, currentY), 140f, 36f);
            SetPosAndSize(_cancelButton?.GetComponent<RectTransform>(), new Vector2(80f, currentY), 140f, 36f);

            // Expand footer height gracefully
            float footerHeight = Mathf.Abs(currentY) + 55f;
            _rootRect.sizeDelta = new Vector2(panelWidth, footerHeight);

            // 3. Populate Field States
            if (_tagInput != null)
            {
                _tagInput.text = info.Tag;
            }

            if (_passwordInput != null)
            {
                _passwordInput.text = info.Password;
            }

            if (_outboundPasswordInput != null)
            {
                _outboundPasswordInput.text = info.OutboundPassword;
            }

            if (showDropdown && _targetDropdown != null)
            {
                // The list is fetched with this portal's id and then sorted by DistanceXZ from
                // this portal, so the nearest portal comes first in the dropdown.
                _availablePortals = PortalDataManager.GetAllPortals(info.Id);
                Vector3 myPos = _currentPortal.transform.position;

                _availablePortals.Sort((a, b) => Utils.DistanceXZ(myPos, a.Position).CompareTo(Utils.DistanceXZ(myPos, b.Position)));

                _targetDropdown.ClearOptions();
                List<Dropdown.OptionData> options = new List<Dropdown.OptionData>();
                // Index 0 means no destination; picking it saves ZDOID.None.
                options.Add(new Dropdown.OptionData("[ None / Unconnected ]"));

                int selectedIdx = 0;
                for (int i = 0; i < _availablePortals.Count; i++)
                {
                    PortalInfo p = _availablePortals[i];
                    float dist = Utils.DistanceXZ(myPos, p.Position);
                    string lockTag = !string.IsNullOrEmpty(p.Password) ? " [Locked]" : "";

                    options.Add(new Dropdown.OptionData($"{p.DisplayName}{lockTag} ({dist:F0}m)"));

                    // Match saved outbound target
                    if (info.OutboundTarget != ZDOID.None && info.OutboundTarget == p.Id)
                    {
                        selectedIdx = i + 1; // Offset by 1 due to None option
                    }
                }

                _targetDropdown.AddOptions(options);
                _targetDropdown.value = selectedIdx;
            }

            // Recalculate live displays
            UpdateStatus();
            _rootPanel.SetActive(true);
            // Game input stays blocked until Hide releases it.
            GUIManager.BlockInput(true);
        }

        /// <summary>
        /// Anchors to the top centre, so every y offset is measured downward from the panel's top
        /// edge; a null transform is skipped so a missing widget does not stop the layout.
        /// </summary>
        private static void SetPosAndSize(RectTransform rt, Vector2 pos, float width, float height)
        {
            if (rt == null)
            {
                return;
            }

            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Releases the input block even if the panel was never built, and clears the portal so
        /// later timer ticks do nothing.
        /// </summary>
        public void Hide()
        {
            if (_rootPanel != null)
            {
                _rootPanel.SetActive(false);
            }
            GUIManager.BlockInput(false);
            _currentPortal = null;
        }

        /// <summary>
        /// Rebuilds every info line from current state. Only distance limits and a failed
        /// destination password disable Save; proximity conflicts and teleport sickness only add
        /// warning text.
        /// </summary>
        private void UpdateStatus()
        {
            if (_currentPortal == null)
            {
                return;
            }

            bool passwordSystem = ModConfig.EnablePasswordSystem.Value;
            bool dropdownActive = ModConfig.EnableTargetSelectionUI.Value;

            // 1. Update Capacity Widget
            if (_weightText != null)
            {
                Player player = Player.m_localPlayer;
                if (player != null && player.GetInventory() != null)
                {
                    float weight = player.GetInventory().GetTotalWeight();
                    float cap = ModConfig.GetMaxWeight(_currentPortal);
                    // The line turns red only when the weight limit is enabled and exceeded;
                    // otherwise the cap is shown in grey for information.
                    if (ModConfig.EnableMaxWeightLimit.Value && weight > cap)
                    {
                        _weightText.text = $"<color=red>Carry Weight: {weight:F0} / {cap:F0} lbs (Overweight)</color>";
                    }
                    else
                    {
                        _weightText.text = $"<color=#cccccc>Carry Weight: {weight:F0} / {cap:F0} lbs</color>";
                    }
                }
            }

            // 2. Resolve Target Portal & Constraints
            bool canSave = true;
            string statusWarning = "";
            float? currentDistance = null;

            if (dropdownActive && _targetDropdown != null)
            {
                int selected = _targetDropdown.value;
                // The bounds check guards against an index that no longer matches the cached list.
                if (selected > 0 && (selected - 1) < _availablePortals.Count)
                {
                    PortalInfo target = _availablePortals[selected - 1];
                    float distance = Utils.DistanceXZ(_currentPortal.transform.position, target.Position);
                    currentDistance = distance;

                    if (_distanceText != null)
                    {
                        float maxDist = ModConfig.GetMaxDistance(_currentPortal);
                        float minDist = ModConfig.GetMinDistance(_currentPortal);

                        // The maximum is tested first; for example, 3000 m against a 2000 m limit
                        // reports too far and skips the minimum check.
                        if (ModConfig.EnableDistanceLimit.Value && distance > maxDist)
                        {
                            _distanceText.text = $"<color=red>Distance: {distance:F0}m (Exceeds {maxDist:F0}m limit)</color>";
                            statusWarning = "Destination is too far away!";
                            canSave = false;
                        }
                        else if (ModConfig.EnableMinDistanceLimit.Value && distance < minDist)
                        {
                            _distanceText.text = $"<color=red>Distance: {distance:F0}m (Below {minDist:F0}m limit)</color>";
                            statusWarning = "Destination is too close!";
                            canSave = false;
                        }
                        else
                        {
                            _distanceText.text = $"<color=#80c0ff>Distance to target: {distance:F0}m</color>";
                        }
                    }

                    // This assignment replaces any distance warning in the status line, though
                    // Save stays disabled either way.
                    if (passwordSystem)
                    {
                        string enteredPass = _outboundPasswordInput != null ? _outboundPasswordInput.text.Trim() : "";
                        if (!PortalDataManager.ValidatePasswordMatch(target.Password, enteredPass, out string _))
                        {
                            statusWarning = "<color=red>Destination is password-protected! Incorrect password.</color>";
                            canSave = false;
                        }
                        else if (!string.IsNullOrEmpty(target.Password))
                        {
                            statusWarning = "<color=#80ff80>Destination password matched.</color>";
                        }
                    }
                }
                else
                {
                    if (_distanceText != null)
                    {
                        _distanceText.text = "<color=#aaaaaa>No destination selected (Portal will be unlinked).</color>";
                    }
                }
            }
            else
            {
                // With target selection off, the distance line is cleared; Show also hides it.
                if (_distanceText != null)
                {
                    _distanceText.text = "";
                }
            }

            // 3. Update Energy Cost Display
            if (ModConfig.EnableEnergySystem.Value && _energyText != null)
            {
                // When no energy reading is returned, the energy line keeps its previous text.
                // currentDistance is null unless a destination is selected, so the cost reflects
                // the chosen target.
                if (EnergyManager.GetCurrentEnergy(_currentPortal, out float current, out float max, out float rechargeRate))
                {
                    Player player = Player.m_localPlayer;
                    string costInfo;
                    float cost = EnergyManager.CalculateTeleportCost(player, _currentPortal, out _, out costInfo, currentDistance);

                    if (current >= cost)
                    {
                        _energyText.text = $"<color=#ffd700>Portal Energy: {current:F0} / {max:F0} (+{rechargeRate:F1}/s) | Jump Cost: {cost:F0} ({costInfo})</color>";
                    }
                    else
                    {
                        // In overdraft mode the jump is still described, with extra sickness
                        // computed from the shortfall; for example, cost 120 and energy 80 pass
                        // 40.
                        if (ModConfig.LowEnergyAction.Value == PortalLowEnergyAction.ExtendSickness)
                        {
                            float overdraftSickness = EnergyManager.CalculateOverdraftExtraSickness(cost - current);
                            // When the cost exceeds capacity, waiting never makes the jump
                            // affordable, so a reason is shown instead of a recharge time.
                            if (cost > max)
                            {
                                string reasonString = EnergyManager.GetExceedsCapacityReason(player, _currentPortal, max, currentDistance);
                                _energyText.text = $"<color=#ffaa55>Portal Overdraft: {current:F0} / {max:F0} (Cost: {cost:F0} - {reasonString}) (+{overdraftSickness:F0}s sickness)</color>";
                            }
                            else
                            {
                                float restWait = EnergyManager.GetRechargeTimeRemaining(current, cost, rechargeRate);
                                _energyText.text = $"<color=#ffaa55>Portal Overdraft: {current:F0} / {max:F0} (+{overdraftSickness:F0}s sickness! Ready in ~{restWait:F0}s)</color>";
                            }
                        }
                        else
                        {
                            if (cost > max)
                            {
                                string reasonString = EnergyManager.GetExceedsCapacityReason(player, _currentPortal, max, currentDistance);
                                _energyText.text = $"<color=#ff8080>Portal Energy: {current:F0} / {max:F0} (Cost: {cost:F0} - {reasonString})</color>";
                            }
                            else
                            {
                                float waitTime = EnergyManager.GetRechargeTimeRemaining(current, cost, rechargeRate);
                                _energyText.text = $"<color=#ff8080>Portal Energy: {current:F0} / {max:F0} (Cost: {cost:F0} - Recharging: ~{waitTime:F0}s)</color>";
                            }
                        }
                    }
                }
            }

            // 4. Update Proximity Conflict
            if (TeleportPatch.HasProximityConflict(_currentPortal, out float conflictDistance))
            {
                float minDist = ModConfig.MinDistanceBetweenPortals.Value;
                string conflictMsg = $"<color=red>Interference: Portal is {conflictDistance:F0}m from another portal (min {minDist:F0}m)!</color>";
                statusWarning = string.IsNullOrEmpty(statusWarning) ? conflictMsg : statusWarning + "\n" + conflictMsg;
            }

            // 5. Update Sickness tracking
            if (ModConfig.EnableTeleportSickness.Value && ModConfig.SicknessBlockTeleport.Value)
            {
                if (TeleportSicknessManager.HasSickness(Player.m_localPlayer, out float timeLeft))
                {
                    string sickMsg = $"<color=red>Teleportation sickness active ({timeLeft:F0}s remaining)!</color>";
                    statusWarning = string.IsNullOrEmpty(statusWarning) ? sickMsg : statusWarning + "\n" + sickMsg;
                }
            }

            // Assigned even when empty so warnings from an earlier refresh are cleared.
            if (_statusText != null)
            {
                _statusText.text = statusWarning;
            }

            if (_saveButton != null)
            {
                _saveButton.interactable = canSave;
            }
        }

        /// <summary>
        /// Does not repeat UpdateStatus's checks, since a failing check has already disabled the
        /// button. Inputs are trimmed before saving.
        /// </summary>
        private void OnSaveClicked()
        {
            if (_currentPortal == null)
            {
                Hide();
                return;
            }

            string tag = _tagInput != null ? _tagInput.text.Trim() : "";
            string password = _passwordInput != null ? _passwordInput.text.Trim() : "";
            ZDOID selectedPortalId = ZDOID.None;
            string outboundPass = _outboundPasswordInput != null ? _outboundPasswordInput.text.Trim() : "";

            bool dropdownActive = ModConfig.EnableTargetSelectionUI.Value;
            if (dropdownActive && _targetDropdown != null)
            {
                int selected = _targetDropdown.value;
                // The same bounds check as UpdateStatus; option 0 or an out-of-range index saves
                // ZDOID.None.
                if (selected > 0 && (selected - 1) < _availablePortals.Count)
                {
                    selectedPortalId = _availablePortals[selected - 1].Id;
                }
            }

            // Save Data
            PortalDataManager.SavePortal(_currentPortal, tag, password, selectedPortalId, outboundPass, dropdownActive);

            Player player = Player.m_localPlayer;
            // The routed message appears only when a real destination was chosen with target
            // selection enabled.
            player?.Message(MessageHud.MessageType.Center, dropdownActive && selectedPortalId != ZDOID.None
                ? "Portal destination routed!"
                : "Portal configuration saved.");

            Hide();
        }
    }
}
