/*
 * Runs an in-game developer console: the backquote key shows or hides a panel, and each line typed
 * into it is split on spaces into a lowercase command name and its arguments, then sent to a
 * handler from the commands table. Awake fills that table once, and every handler reports back
 * through Log, which keeps a capped, auto-scrolling transcript. The handlers change shared game
 * state held by singletons such as ExpeditionState, GameDatabase, BattleController and
 * ProfileService: inventory, gold, party members, abilities, passives, battle statuses and
 * modifiers, and meta progression. Others load battles, events, rooms or generated floors. Battle
 * commands find their targets through TryGetBattleUnit, and inspector-supplied start commands go
 * through the same ExecuteCommand path as typed input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using TMPro;
using UnityEngine.Tilemaps;
using UnityEngine.UI;
using Map;

public class DebugConsole : MonoBehaviour
{
    /// <summary>
    /// None of these four references is null-checked. The panel is used in Awake and on every
    /// toggle, the input field on every open and submit, and the text and scroll view on every Log
    /// call, so each must be assigned in the inspector before the console is used.
    /// </summary>
    [Header("UI References")]
    [SerializeField] private GameObject consolePanel;
    [SerializeField] private TMP_InputField inputField;
    [SerializeField] private TMP_Text logOutput;
    [SerializeField] private ScrollRect scrollRect;

    /// <summary>
    /// Tracks whether the panel is shown and changes only through the backquote toggle. While it is
    /// false, Update ignores Return and the history keys.
    /// </summary>
    public bool isOpen = false;

    /// <summary>
    /// The first instance to run Awake sets this. Any later copy destroys itself before it can
    /// overwrite it.
    /// </summary>
    public static DebugConsole Instance { get; private set; }

    /// <summary>
    /// Keys are lowercase because ExecuteCommand lowercases the typed name before the lookup. Each
    /// handler gets only the words after the name. RegisterCommands fills the table once, and
    /// killmember and killparty share one delegate.
    /// </summary>
    private Dictionary<string, Action<string[]>> commands = new();
    /// <summary>
    /// The transcript shown in logOutput, oldest line first. Log trims it to the newest 100 entries
    /// and redraws all of them on every call.
    /// </summary>
    private List<string> logHistory = new();

    // Command history for up/down navigation
    private List<string> commandHistory = new();
    /// <summary>
    /// Starts at -1 and is set to commandHistory.Count after each executed command, one past the
    /// last entry, which means "not browsing". Up lowers it toward 0. Down raises it back to Count,
    /// where the field is cleared again.
    /// </summary>
    private int historyIndex = -1;

    /// <summary>
    /// Each line runs through ExecuteCommand in Start, so it is echoed, added to history and parsed
    /// exactly like typed input. A blank entry is skipped.
    /// </summary>
    [SerializeField] private List<string> startCommands;

    /// <summary>
    /// The commands must be registered before Start runs the start commands. Hiding the panel here
    /// leaves the console closed, matching isOpen's initial false.
    /// </summary>
    private void Awake()
    {
        // A duplicate (for example, a second copy carried in by a scene that also contains the
        // console) destroys its own GameObject and returns at once, so it never registers commands
        // or touches the shared UI.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        // Because the object is kept across scene loads, the transcript, the command history and
        // any coroutines started on this component survive room and battle transitions.
        DontDestroyOnLoad(gameObject);

        RegisterCommands();
        consolePanel.SetActive(false);

        // With dev tools off the console reacts to no input.
        if (!DevTools.Enabled) enabled = false;
    }

    /// <summary>
    /// If Awake disabled the component because dev tools are off, Unity does not call Start until
    /// it is enabled again, so the start commands also wait until then.
    /// </summary>
    private void Start()
    {
        RunStartCommands();
    }

    /// <summary>
    /// Per frame, Update checks the toggle first, then Return, then the history keys, so the panel
    /// opened by a backquote press that frame can take a Return in the same frame.
    /// </summary>
    private void Update()
    {
        // Opening clears and focuses the field so typing goes straight into it. Closing only hides
        // the panel and keeps the transcript, history and any half-typed text.
        if (Input.GetKeyDown(KeyCode.BackQuote))
        {
            isOpen = !isOpen;
            consolePanel.SetActive(isOpen);

            if (isOpen)
            {
                inputField.text = "";
                inputField.ActivateInputField();
            }
        }

        // Blank input is dropped inside ExecuteCommand, so Return on an empty field only
        // refocuses. The field is cleared and focused again so the next command can be typed
        // without clicking.
        if (isOpen && Input.GetKeyDown(KeyCode.Return))
        {
            ExecuteCommand(inputField.text);
            inputField.text = "";
            inputField.ActivateInputField();
        }

        // History navigation with Up/Down while input field is focused
        if (isOpen && inputField.isFocused)
        {
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                // Example: with history [a, b] and the index at 2, Up shows b (index 1), Up again
                // shows a (index 0), and a third Up does nothing because the index must stay above
                // 0.
                if (commandHistory.Count > 0 && historyIndex > 0)
                {
                    historyIndex--;
                    inputField.text = commandHistory[historyIndex];
                    inputField.caretPosition = inputField.text.Length;
                }
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                // Continuing from index 0 with [a, b]: Down shows b (index 1). The next Down fails
                // the first test because 1 is not below 1, so the else branch moves the index to 2
                // and blanks the field.
                if (commandHistory.Count > 0 && historyIndex < commandHistory.Count - 1)
                {
                    historyIndex++;
                    inputField.text = commandHistory[historyIndex];
                    inputField.caretPosition = inputField.text.Length;
                }
                else if (historyIndex == commandHistory.Count - 1)
                {
                    historyIndex++;
                    inputField.text = "";
                }
            }
        }
    }

    /// <summary>
    /// Public, so other code can rerun the whole list. Because ExecuteCommand rethrows handler
    /// exceptions, a failing start command stops the rest of the list from running.
    /// </summary>
    public void RunStartCommands()
    {
        foreach (var cmd in startCommands)
        {
            ExecuteCommand(cmd);
        }
    }

    /// <summary>
    /// Records and echoes the raw line before dispatching, so even unknown or failing commands
    /// appear in history and in the transcript.
    /// </summary>
    private void ExecuteCommand(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return;

        // Add command to history
        commandHistory.Add(input);

        historyIndex = commandHistory.Count; // reset index to end

        Log($"> {input}");

        // The split is on single spaces, so repeated spaces give empty arguments. For example,
        // "giveitem  potion 3" yields args ["", "potion", "3"], and giveitem then reads "" as the
        // item id and "potion" as the count.
        string[] parts = input.Split(' ');
        // Only the command name is lowercased. Arguments keep their typed case, so ids passed to
        // the database or inventory must match exactly, while party and unit names are matched
        // ignoring case by the lookup helpers.
        string commandName = parts[0].ToLowerInvariant();
        string[] args = parts.Skip(1).ToArray();

        if (commands.TryGetValue(commandName, out var command))
        {
            try
            {
                command(args);
            }
            catch (Exception ex)
            {
                Log($"Error: {ex.Message}");
                // The error is written to the transcript first and then rethrown unchanged. The
                // exception therefore still reaches Update or RunStartCommands and Unity's own
                // error log.
                throw;
            }
        }
        else
        {
            // The name shown is the lowercased one, not the exact typed text.
            Log($"Unknown command: {commandName}");
        }
    }

    /// <summary>
    /// Every command writes its output here. Each call rebuilds the whole text from logHistory and
    /// scrolls to the bottom, so the newest line is always visible.
    /// </summary>
    private void Log(string message)
    {
        logHistory.Add(message);
        // One entry is dropped per call. Each call adds one line, so the list never grows past
        // 100. A command that logs many lines, such as logstats or unlocks, can push earlier
        // output off the top.
        if (logHistory.Count > 100)
            logHistory.RemoveAt(0);

        logOutput.text = string.Join("\n", logHistory);

        // The canvas is rebuilt first so the scroll content has its new height. Setting the
        // normalized position to 0 then pins the view to the bottom of the updated text.
        Canvas.ForceUpdateCanvases();
        scrollRect.verticalNormalizedPosition = 0f;
    }

    private void RegisterCommands()
    {
        // Both arguments are required, but only the first has to be valid: a count that cannot be
        // parsed becomes 1, so "giveitem potion x" adds one potion.
        commands["giveitem"] = args =>
        {
            if (args.Length < 2)
            {
                Log("Usage: giveitem <itemId> <count>");
                return;
            }
            string itemId = args[0];
            if (!int.TryParse(args[1], out int count)) count = 1;

            // The inventory add sits between BeginSuppressDiscovery and EndSuppressDiscovery. The
            // finally block makes sure the End call runs even if Add throws, so the suppression
            // never stays switched on.
            ProfileService.BeginSuppressDiscovery();
            try
            {
                ExpeditionState.Instance.Inventory.Add(itemId, count);
            }
            finally
            {
                ProfileService.EndSuppressDiscovery();
            }
            // The key-item bars are refreshed only after the add completes, so they show the new
            // inventory.
            KeyItemBarController.UpdateAllDisplays();
            Log($"Added {count}x {itemId} to inventory.");
        };

        commands["givestats"] = args =>
        {
            if (args.Length < 2)
            {
                Log("Usage: givestats <unitName> <amount>");
                return;
            }

            string unitName = args[0];
            var unit = FindPartyMember(unitName);
            if (unit == null)
            {
                Log("Unit not found.");
                return;
            }

            // The amount is added as given, so a negative number takes points away. No lower bound
            // is enforced here.
            if (!int.TryParse(args[1], out int amount))
            {
                Log("Invalid amount.");
                return;
            }

            unit.UnspentStatPoints += amount;
            Log($"Gave {amount} unspent stat points to {unit.Name}.");
        };

        commands["givemoney"] = args =>
        {
            if (args.Length < 1)
            {
                Log("Usage: givemoney <amount>");
                return;
            }

            if (!int.TryParse(args[0], out int amount))
            {
                Log("Invalid amount.");
                return;
            }

            // A negative amount goes to AddGold unchanged. The message reads Gold back afterwards,
            // so it shows whatever AddGold actually produced.
            var expedition = ExpeditionState.Instance;
            if (expedition == null)
            {
                Log("ExpeditionState not available.");
                return;
            }

            expedition.AddGold(amount);
            Log($"Adjusted gold by {amount}. Current gold: {expedition.Gold}.");
        };

        commands["setmoney"] = args =>
        {
            if (args.Length < 1)
            {
                Log("Usage: setmoney <amount>");
                return;
            }

            if (!int.TryParse(args[0], out int amount))
            {
                Log("Invalid amount.");
                return;
            }

            var expedition = ExpeditionState.Instance;
            if (expedition == null)
            {
                Log("ExpeditionState not available.");
                return;
            }

            // Setting gold is done as an adjustment. With 150 gold, "setmoney 40" gives a delta of
            // -110 and passes it to AddGold, so any rules inside AddGold also apply to an absolute
            // set.
            int delta = amount - expedition.Gold;
            expedition.AddGold(delta);
            Log($"Set gold to {expedition.Gold}.");
        };

        commands["giveallitems"] = args =>
        {
            // Every item in the database is added at its own maxCount under its scoped id.
            // Discovery is suppressed for the whole loop, and the key-item bars are refreshed once
            // at the end.
            var allItems = GameDatabase.Instance.GetAll<ItemJson>();
            ProfileService.BeginSuppressDiscovery();
            try
            {
                foreach (var item in allItems)
                    ExpeditionState.Instance.Inventory.Add(item.GetScopedId(), item.maxCount);
            }
            finally
            {
                ProfileService.EndSuppressDiscovery();
            }

            KeyItemBarController.UpdateAllDisplays();
            Log("Gave max of every item.");
        };

        commands["respecstats"] = args =>
        {
            if (args.Length < 1)
            {
                Log("Usage: respecstats <unitName>");
                return;
            }

            string unitName = args[0];
            var unit = FindPartyMember(unitName);
            if (unit == null)
            {
                Log("Unit not found.");
                return;
            }

            // The unit does the respec itself. This handler only resolves the name through
            // FindPartyMember and reports the result.
            unit.RespecStats();
            Log($"{unit.Name} stats has been respecced. All invested points refunded.");
        };

        commands["logstats"] = args =>
        {
            if (args.Length < 1)
            {
                Log("Usage: logstats <unitName>");
                return;
            }

            var unit = FindPartyMember(args[0]);
            if (unit == null)
            {
                Log("Unit not found.");
                return;
            }

            Log($"-- {unit.Name} --");
            // GetFields with no arguments returns only public fields, both instance and static, so
            // properties and private state are not listed. Each field gets its own transcript
            // line.
            var fields = unit.GetType().GetFields();
            foreach (var field in fields)
            {
                Log($"{field.Name}: {field.GetValue(unit)}");
            }
        };

        commands["help"] = args =>
        {
            Log("Available commands:");
            // Lists every registered key in sorted order. This includes both killmember and
            // killparty, even though they run the same handler.
            foreach (var cmd in commands.Keys.OrderBy(c => c))
                Log("- " + cmd);
        };

        commands["whichroom"] = args =>
        {
            var state = ExpeditionState.Instance;
            if (state == null)
            {
                Log("ExpeditionState not available.");
                return;
            }

            // An explicit currentRoom id takes priority. Only when it is empty does the command
            // fall back to the floor's room list.
            if (!string.IsNullOrEmpty(state.currentRoom))
            {
                Log($"Current room: {state.currentRoom}");
            }
            else if (state.currentFloor != null && state.currentFloor.roomIds != null && state.currentFloor.roomIds.Count > 0)
            {
                // The index is clamped into the list's range. Example: with 5 rooms and
                // currentRoomIndex 7, it reports index 4 and roomIds[4].
                int idx = Mathf.Clamp(state.currentFloor.currentRoomIndex, 0, state.currentFloor.roomIds.Count - 1);
                Log($"Current room index {idx}: {state.currentFloor.roomIds[idx]}");
            }
            else
            {
                Log("No current room.");
            }
        };

        commands["revealmap"] = args =>
        {
            if (FogOfWarController.Instance == null)
            {
                Log("Fog of war is not active.");
                return;
            }

            FogOfWarController.Instance.RevealAllRooms();
            Log("Revealed the entire map.");
        };

        commands["recruit"] = args =>
        {
            if (args.Length < 1)
            {
                Log("Usage: recruit <jobId>");
                return;
            }
            string jobId = args[0];
            // The new member is built with default stats for the job and then has that same job
            // unlocked. This handler writes nothing to the transcript on success.
            var member = PartyMemberGenerator.CreatePartyMemberWithDefaultStats(jobId, null, null);
            member.UnlockJob(jobId, false, false);

            // Calculate the next party‑layout column (max existing column + 1)
            var currentMembers = ExpeditionState.Instance.party.PartyMembers;
            // Example: existing columns 0, 1 and 3 give a maximum of 3, so the recruit goes to
            // column 4. An empty party gives -1, so the first recruit lands in column 0.
            int nextColumn = currentMembers.Count > 0
                ? currentMembers.Max(p => p.Position.Column)
                : -1;   // still empty → starting at 0 after increment
            member.Position.Column = nextColumn + 1;

            ExpeditionState.Instance.AddPartyMember(member);

            // Refresh the field‑menu party list only
            FieldMenu.Instance?.RefreshPartyList();
        };

        commands["addkeyitem"] = args =>
        {
            if (args.Length < 1)
            {
                Log("Usage: addkeyitem <keyItemId>");
                return;
            }
            string id = args[0];
            // The id is checked against the database before anything changes, and the record
            // supplies the display name for the message.
            var kid = GameDatabase.Instance.Get<KeyItemJson>(id);
            if (kid == null)
            {
                Log($"Key item '{id}' not found.");
                return;
            }

            bool added;
            ProfileService.BeginSuppressDiscovery();
            try
            {
                // AddKeyItem's result decides the message: false is reported as "already owned".
                // Discovery is suppressed around the call in the same try/finally pattern as
                // giveitem.
                added = ExpeditionState.Instance.AddKeyItem(id);
            }
            finally
            {
                ProfileService.EndSuppressDiscovery();
            }

            Log(added ? $"Added key item '{kid.displayName}' ({kid.GetScopedId()})." : $"Key item '{kid.displayName}' already owned.");
        };

        commands["learnpassive"] = args =>
        {
            if (args.Length < 2)
            {
                Log("Usage: learnpassive <unitName> <passiveId>");
                return;
            }
            string unitName = args[0];
            string passiveId = args[1];
            var unit = FindPartyMember(unitName);
            if (unit == null)
            {
                Log($"Unit '{unitName}' not found.");
                return;
            }
            var pd = GameDatabase.Instance.PassiveDb.Get(passiveId);
            if (pd == null)
            {
                Log($"Passive '{passiveId}' not found.");
                return;
            }

            // An existing entry is only marked learned and keeps its isActive value. A new entry
            // is created learned and active. In both cases OnPassiveEquip is then called, even if
            // the passive was already learned before this command.
            if (unit.AllKnownPassives.ContainsKey(passiveId))
            {
                unit.AllKnownPassives[passiveId].learned = true;
                Log($"{unit.Name} already had '{passiveId}' — marked as learned.");
            }
            else
            {
                var pi = new PassiveInstance { passiveId = passiveId, learned = true, isActive = true, Owner = unit };
                unit.AllKnownPassives[passiveId] = pi;
                Log($"{unit.Name} learned new passive '{passiveId}'.");
            }

            // Trigger OnEquip immediately
            unit.OnPassiveEquip(unit.AllKnownPassives[passiveId]);
        };

        commands["learnjobpassives"] = args =>
        {
            if (args.Length < 2)
            {
                Log("Usage: learnjobpassives <unitName> <jobId>");
                return;
            }
            string unitName = args[0];
            string jobId = args[1];
            var unit = FindPartyMember(unitName);
            if (unit == null)
            {
                Log($"Unit '{unitName}' not found.");
                return;
            }
            var job = GameDatabase.Instance.JobDb.Get(jobId);
            if (job == null)
            {
                Log($"Job '{jobId}' not found.");
                return;
            }

            var db = GameDatabase.Instance.PassiveDb;
            int learned = 0;
            // Passive ids the database does not know are logged and skipped. Passives the unit
            // already has as learned are left alone and not equipped again. Only newly created or
            // newly learned entries are equipped and counted. Example: three job passives with one
            // unknown and one already learned gives "learned 1".
            foreach (var passiveId in job.passives)
            {
                if (!db.Contains(passiveId))
                {
                    Log($"[warn] Passive '{passiveId}' (from job '{job.id}') not found.");
                    continue;
                }
                if (!unit.AllKnownPassives.TryGetValue(passiveId, out var pi))
                {
                    pi = new PassiveInstance { passiveId = passiveId, learned = true, isActive = true, Owner = unit };
                    unit.AllKnownPassives[passiveId] = pi;
					unit.OnPassiveEquip(pi);
                    learned++;
                }
                else if (!pi.learned)
                {
                    pi.learned = true;
                    pi.isActive = true;
					unit.OnPassiveEquip(pi);
                    learned++;
                }
            }

            Log($"{unit.Name} learned {learned} passives from job '{jobId}'.");
        };

        commands["learnjobabilities"] = args =>
        {
            if (args.Length < 2)
            {
                Log("Usage: learnjobabilities <unitName> <jobId>");
                return;
            }
            string unitName = args[0];
            string jobId = args[1];
            var unit = FindPartyMember(unitName);
            if (unit == null)
            {
                Log($"Unit '{unitName}' not found.");
                return;
            }
            var job = GameDatabase.Instance.JobDb.Get(jobId);
            if (job == null)
            {
                Log($"Job '{jobId}' not found.");
                return;
            }

            int learned = 0;
            // Follows the same count-only-new rules as learnjobpassives, but for actions. Every
            // ActionMember created here keeps the database action as its Source.
            foreach (var actionId in job.actives)
            {
                var action = GameDatabase.Instance.GetAction(actionId);
                if (action == null)
                {
                    Log($"[warn] Action '{actionId}' not found.");
                    continue;
                }
                if (!unit.AllKnownActions.TryGetValue(actionId, out var member))
                {
                    member = new ActionMember { actionId = actionId, learned = true, isActive = true, Source = action, Owner = unit };
                    unit.AllKnownActions[actionId] = member;
                    learned++;
                }
                else if (!member.learned)
                {
                    member.learned = true;
                    member.isActive = true;
                    learned++;
                }

                // Instantiate the ActionInstance on the battle player if in battle
                if (BattleController.Instance != null)
                {
                    // In battle, the party member's battle unit also receives the entry and an
                    // action instance, unless the action is already in its ActiveActions. This
                    // check runs even for actions the unit already knew, so a battle started
                    // before they were learned still gets them.
                    var battlePlayer = BattleController.Instance.playerUnits
                        .FirstOrDefault(bp => bp.partyMember == unit);
                    if (battlePlayer != null && !battlePlayer.ActiveActions.ContainsKey(actionId))
                    {
                        battlePlayer.AllKnownActions[actionId] = member;
                        battlePlayer.GetOrCreateActionInstance(actionId);
                    }
                }
            }

            Log($"{unit.Name} learned {learned} abilities from job '{jobId}'.");
        };

        commands["learnability"] = args =>
        {
            if (args.Length < 2)
            {
                Log("Usage: learnability <unitName> <abilityId>");
                return;
            }
            string unitName = args[0];
            string abilityId = args[1];
            var unit = FindPartyMember(unitName);
            if (unit == null)
            {
                Log($"Unit '{unitName}' not found.");
                return;
            }
            var action = GameDatabase.Instance.GetAction(abilityId);
            if (action == null)
            {
                Log($"Ability '{abilityId}' not found.");
                return;
            }

            // Three outcomes are possible: a new member, an existing unlearned member switched to
            // learned and active, or a report that the ability is already known. The battle sync
            // after this runs in all three cases.
            if (!unit.AllKnownActions.TryGetValue(abilityId, out var member))
            {
                member = new ActionMember { actionId = abilityId, learned = true, isActive = true, Source = action, Owner = unit };
                unit.AllKnownActions[abilityId] = member;
                Log($"{unit.Name} learned ability '{abilityId}'.");
            }
            else if (!member.learned)
            {
                member.learned = true;
                member.isActive = true;
                Log($"{unit.Name} learned ability '{abilityId}'.");
            }
            else
            {
                Log($"{unit.Name} already knows ability '{abilityId}'.");
            }
            // Instantiate the ActionInstance on the battle player if in battle
            if (BattleController.Instance != null)
            {
                var battlePlayer = BattleController.Instance.playerUnits
                    .FirstOrDefault(bp => bp.partyMember == unit);
                if (battlePlayer != null && !battlePlayer.ActiveActions.ContainsKey(abilityId))
                {
                    battlePlayer.AllKnownActions[abilityId] = member;
                    battlePlayer.GetOrCreateActionInstance(abilityId);
                }
            }
        };

        commands["tempability"] = args =>
        {
            if (args.Length < 2)
            {
                Log("Usage: tempability <unitName> <abilityId>");
                return;
            }
            string unitName = args[0];
            string abilityId = args[1];
            var unit = FindPartyMember(unitName);
            if (unit == null)
            {
                Log($"Unit '{unitName}' not found.");
                return;
            }
            if (BattleController.Instance == null)
            {
                Log("No active battle.");
                return;
            }
            var battlePlayer = BattleController.Instance.playerUnits
                .FirstOrDefault(bp => bp.partyMember == unit);
            if (battlePlayer == null)
            {
                Log($"Battle unit for '{unitName}' not found.");
                return;
            }
            var action = GameDatabase.Instance.GetAction(abilityId);
            if (action == null)
            {
                Log($"Ability '{abilityId}' not found.");
                return;
            }
            // The action is added only to the battle unit. The party member's known actions are
            // not changed, so the ability does not carry over past this battle.
            battlePlayer.AddTemporaryAction(action);
            Log($"Temporarily added ability '{abilityId}' to {unitName}.");
        };

        commands["learnallpassives"] = args =>
        {
            if (args.Length < 1)
            {
                Log("Usage: learnallpassives <unitName>");
                return;
            }
            string unitName = args[0];
            var unit = FindPartyMember(unitName);
            if (unit == null)
            {
                Log($"Unit '{unitName}' not found.");
                return;
            }

            int learned = 0;
            var allJobs = GameDatabase.Instance.GetAll<JobJson>();
            // Every job's passive list is walked. A passive shared by several jobs is counted
            // once, because after its first pass it is already learned and is skipped. An unknown
            // id is warned about once for each job that lists it.
            foreach (var job in allJobs)
            {
                foreach (var passiveId in job.passives)
                {
                    if (!GameDatabase.Instance.PassiveDb.Contains(passiveId))
                    {
                        Log($"[warn] Passive '{passiveId}' (from job '{job.id}') not found.");
                        continue;
                    }
                    if (!unit.AllKnownPassives.TryGetValue(passiveId, out var pi))
                    {
                        pi = new PassiveInstance { passiveId = passiveId, learned = true, isActive = true, Owner = unit };
                        unit.AllKnownPassives[passiveId] = pi;
						unit.OnPassiveEquip(pi);
                        learned++;
                    }
                    else if (!pi.learned)
                    {
                        pi.learned = true;
                        pi.isActive = true;
						unit.OnPassiveEquip(pi);
                        learned++;
                    }
                }
            }
            Log($"{unit.Name} learned {learned} total passives from all jobs.");
        };
        commands["learnallabilities"] = args =>
        {
            if (args.Length < 1)
            {
                Log("Usage: learnallabilities <unitName>");
                return;
            }
            string unitName = args[0];
            var unit = FindPartyMember(unitName);
            if (unit == null)
            {
                Log($"Unit '{unitName}' not found.");
                return;
            }

            int learned = 0;
            var allJobs = GameDatabase.Instance.GetAll<JobJson>();
            // This works like learnallpassives but for actions, and each action id also runs the
            // in-battle sync used by learnjobabilities.
            foreach (var job in allJobs)
            {
                foreach (var actionId in job.actives)
                {
                    var action = GameDatabase.Instance.GetAction(actionId);
                    if (action == null)
                    {
                        Log($"[warn] Ability '{actionId}' (from job '{job.id}') not found.");
                        continue;
                    }
                    if (!unit.AllKnownActions.TryGetValue(actionId, out var member))
                    {
                        member = new ActionMember { actionId = actionId, learned = true, isActive = true, Source = action, Owner = unit };
                        unit.AllKnownActions[actionId] = member;
                        learned++;
                    }
                    else if (!member.learned)
                    {
                        member.learned = true;
                        member.isActive = true;
                        learned++;
                    }
                    // Instantiate the ActionInstance on the battle player if in battle
                    if (BattleController.Instance != null)
                    {
                        var battlePlayer = BattleController.Instance.playerUnits
                            .FirstOrDefault(bp => bp.partyMember == unit);
                        if (battlePlayer != null && !battlePlayer.ActiveActions.ContainsKey(actionId))
                        {
                            battlePlayer.AllKnownActions[actionId] = member;
                            battlePlayer.GetOrCreateActionInstance(actionId);
                        }
                    }
                }
            }
            Log($"{unit.Name} learned {learned} total abilities from all jobs.");
        };

        commands["unlockalljobs"] = args =>
        {
            // ExpeditionState.Instance is used without a null check, unlike in givemoney.
            ExpeditionState.Instance.UnlockAllJobsForAll();
            Log("Unlocked all jobs for every party member.");
        };

        commands["unlocks"] = args =>
        {
            // A missing or unrecognized subcommand falls through to the status report, so "unlocks
            // foo" prints the report rather than a usage error.
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";

            // Grant everything, or wipe unlocks/mastery/tutorial
            if (sub is "all" or "reset")
            {
                // Both subcommands go through ResetMetaProgress, and the flag is true only for
                // "all". The two messages show the resulting profile state.
                ProfileService.ResetMetaProgress(sub == "all");
                Log(sub == "all"
                    ? "Every unlock granted; tutorial done."
                    : "Unlocks, mastery and tutorial reset to a new profile's.");
                return;
            }

            // Report state: `unlocks`
            var pd = ProfileService.Profile;
            // The summary reads the current profile and MetaProgression, and then the lines below
            // add one entry per job in tree order, the deed counts and the unlock totals.
            Log($"Active {MetaProgression.Active}, tutorial due {MetaProgression.TutorialDue}, acts {MetaProgression.ActsUnlocked}, " +
                $"recruit offers {MetaProgression.RecruitOffersUnlocked}, chosen leader {MetaProgression.CanChooseLeader}, best act cleared {pd.highestActCleared}");

            foreach (var job in MetaProgression.JobsInTreeOrder())
                Log($"  {job.id}: {(MetaProgression.IsJobUnlocked(job.id) ? "open" : "locked")}, mastery {MetaProgression.MasteryJp(job.id)} JP (rank {MetaProgression.MasteryRank(job.id)})");

            Log("  deeds: " + string.Join(", ", MetaProgression.AllDeeds.Select(d => $"{d} {ProfileService.DeedCount(d)}")));
            Log($"  {pd.metaUnlocks.Count} unlocks, {pd.unseenUnlocks.Count} unseen. Usage: unlocks [all|reset]");
        };

        commands["deed"] = args =>
        {
            if (args.Length < 2 || !int.TryParse(args[1], out int amount))
            {
                Log("Usage: deed <id> <count>  (" + string.Join(", ", MetaProgression.AllDeeds) + ")");
                return;
            }

            // The deed count is set to the given value rather than added. Evaluate then returns
            // the unlocks it fired, FlushIfDirty runs last, after both calls, and the message
            // reads the count back from ProfileService.
            ProfileService.SetDeedCount(args[0], amount);
            List<string> fired = MetaProgression.Evaluate();
            ProfileService.FlushIfDirty();
            Log($"{args[0]} {ProfileService.DeedCount(args[0])}; unlocked {fired.Count}: {string.Join(", ", fired)}");
        };

        commands["mastery"] = args =>
        {
            if (args.Length < 2 || !int.TryParse(args[1], out int jp))
            {
                Log("Usage: mastery <jobId> <jp>");
                return;
            }

            // This follows the same set, evaluate and flush order as deed. It then reports the
            // job's stored mastery JP and the rank derived from it.
            ProfileService.SetJobMastery(args[0], jp);
            List<string> fired = MetaProgression.Evaluate();
            ProfileService.FlushIfDirty();
            Log($"{args[0]} mastery {MetaProgression.MasteryJp(args[0])} JP (rank {MetaProgression.MasteryRank(args[0])}); unlocked {fired.Count}: {string.Join(", ", fired)}");
        };

        commands["togglefieldmovement"] = args =>
        {
            // Each call flips the static flag, so running it twice restores the original setting.
            FloorController.EnemyMovementEnabled = !FloorController.EnemyMovementEnabled;
            Log($"Field movement enabled: {FloorController.EnemyMovementEnabled}");
        };

        commands["navdebug"] = args =>
        {
            // The argument has three states: no argument toggles, "true" or "false" (bool.TryParse
            // ignores case) sets the value directly, and anything else prints the usage text
            // without changing the flag.
            bool? next = null;
            if (args.Length >= 1)
            {
                if (!bool.TryParse(args[0], out bool b))
                {
                    Log("Usage: navdebug [true|false]");
                    return;
                }
                next = b;
            }

            NavigationDebugLogger.Enabled = next ?? !NavigationDebugLogger.Enabled;
            Log($"Navigation debug logging enabled: {NavigationDebugLogger.Enabled}");
        };

        commands["pads"] = args =>
        {
            Log(GamepadInput.Describe());
        };

        commands["ignorecollision"] = args =>
        {
            bool? next = null;
            if (args.Length >= 1)
            {
                if (!bool.TryParse(args[0], out bool b))
                {
                    Log("Usage: ignorecollision [true|false]");
                    return;
                }
                next = b;
            }

            // Uses the same three-state parsing as navdebug, applied to the player controller's
            // static collision flag.
            RoomPlayerController.IgnoreCollisions = next ?? !RoomPlayerController.IgnoreCollisions;
            Log($"Player collision disabled: {RoomPlayerController.IgnoreCollisions}");
        };

        commands["healparty"] = args =>
        {
            var party = ExpeditionState.Instance?.party?.PartyMembers;
            if (party == null)
            {
                Log("No party available.");
                return;
            }

            foreach (var member in party)
            {
                if (member == null) continue;
                // Derived stats are recalculated before maxhp and maxmp are read, so current
                // modifiers count. The values are floored, so a max HP of 123.9 restores 123.
                // Members at 0 HP are raised too, which is the "revived" part of the message.
                member.RecalculateDerivedStats();
                member.CurrHP = Mathf.FloorToInt(member.GetFinalStat("maxhp"));
                member.CurrMP = Mathf.FloorToInt(member.GetFinalStat("maxmp"));
            }

            if (BattleController.Instance != null)
            {
                // In battle, each player battle unit is filled to its own MaxHP and MaxMP, and
                // those values are copied back to the party member. They replace the stat-based
                // values just written, so battle modifiers decide the final numbers.
                foreach (var unit in BattleController.Instance.playerUnits)
                {
                    if (unit == null) continue;
                    unit.CurrHP = unit.MaxHP;
                    unit.CurrMP = unit.MaxMP;
                    unit.partyMember.CurrHP = unit.CurrHP;
                    unit.partyMember.CurrMP = unit.CurrMP;
                }
            }

            Log("Party fully healed and revived.");
        };

        commands["partyhp1"] = args =>
        {
            var party = ExpeditionState.Instance?.party?.PartyMembers;
            if (party == null)
            {
                Log("No party available.");
                return;
            }

            // Sets HP only; MP is left alone. Battle units are set too, and their party members
            // mirror the 1.
            foreach (var member in party)
            {
                if (member == null) continue;
                member.CurrHP = 1;
            }

            if (BattleController.Instance != null)
            {
                foreach (var unit in BattleController.Instance.playerUnits)
                {
                    if (unit == null) continue;
                    unit.CurrHP = 1;
                    unit.partyMember.CurrHP = unit.CurrHP;
                }
            }

            Log("Set all party members to 1 HP.");
        };

        // The token is first tried as a name. Only if no name matches is it read as a party index,
        // so "killmember 0" hits party[0] unless some member is named "0". An index outside
        // 0..Count-1 falls through to "Unit not found.".
        Action<string[]> killMemberCommand = args =>
        {
            if (args.Length < 1)
            {
                Log("Usage: killmember <unitName|index>");
                return;
            }

            string token = args[0];
            var unit = FindPartyMember(token);
            if (unit == null && int.TryParse(token, out int index))
            {
                var party = ExpeditionState.Instance?.party?.PartyMembers;
                if (party != null && index >= 0 && index < party.Count)
                    unit = party[index];
            }

            if (unit == null)
            {
                Log("Unit not found.");
                return;
            }

            unit.CurrHP = 0;

            // Outside battle, only CurrHP is zeroed. In battle, the matching battle unit is also
            // passed to KillUnit, so the battle carries out its own death handling.
            if (BattleController.Instance != null)
            {
                var playerUnit = BattleController.Instance.playerUnits
                    .FirstOrDefault(playerUnit => playerUnit?.partyMember == unit);
                if (playerUnit != null)
                    BattleController.Instance.KillUnit(playerUnit);
            }

            Log($"{unit.Name} has been killed.");
        };
        // Both names run this same handler, and each call kills the one unit named or indexed by
        // its argument.
        commands["killmember"] = killMemberCommand;
        commands["killparty"] = killMemberCommand;

        commands["addstatus"] = args =>
        {
            if (args.Length < 2)
            {
                Log("Usage: addstatus <unitRef> <statusId> [turns] [applierRef] -- unitRef supports ally#, enemy#, or name");
                return;
            }

            if (BattleController.Instance == null)
            {
                Log("BattleController not available. Use this command during battle.");
                return;
            }

            if (!TryGetBattleUnit(args[0], out var unit))
            {
                Log(GetBattleUnitNotFoundMessage(args[0]));
                return;
            }

            string statusId = args[1];
            var statusDb = GameDatabase.Instance.StatusDb;
            var statusDef = statusDb.Get(statusId);
            if (statusDef == null)
            {
                Log($"Status '{statusId}' not found.");
                return;
            }

            int? turns = null;
            // A turn count that is missing, cannot be parsed or is 0 leaves turns null, which the
            // message reports as permanent. Example: "addstatus enemy0 poison 3 ally1" gives 3
            // turns, applied by ally1.
            if (args.Length >= 3 && int.TryParse(args[2], out int parsedTurns) && parsedTurns != 0)
                turns = parsedTurns;

            // The applier defaults to the target itself. A fourth argument that does not resolve
            // only logs a note, and the status is still applied.
            BattleUnit applier = unit;
            if (args.Length >= 4)
            {
                if (TryGetBattleUnit(args[3], out var namedApplier))
                    applier = namedApplier;
                else
                    Log($"Applier '{args[3]}' not found; defaulting to target.");
            }

            var instance = new StatusInstance(statusDef) { RemainingTurns = turns };
            // The coroutine runs on this component, which persists across scenes. The message is
            // logged as soon as the coroutine starts, not when it ends.
            StartCoroutine(unit.member.BattleApplyStatus(instance, unit, applier, true));
            Log($"Applying status '{statusId}' to {unit.UnitName} ({(turns.HasValue ? $"{turns.Value} turns" : "permanent")}) via {applier.UnitName}.");
        };

        commands["removestatus"] = args =>
        {
            if (args.Length < 2)
            {
                Log("Usage: removestatus <unitRef> <statusId> -- unitRef supports ally#, enemy#, or name");
                return;
            }

            if (BattleController.Instance == null)
            {
                Log("BattleController not available. Use this command during battle.");
                return;
            }

            if (!TryGetBattleUnit(args[0], out var unit))
            {
                Log(GetBattleUnitNotFoundMessage(args[0]));
                return;
            }

            // The id is lowercased before being compared with each status's id. The check comes
            // first so a status the unit does not have produces a clear message instead of
            // starting the removal coroutine.
            string statusId = args[1].ToLowerInvariant();
            var currentStatuses = unit.member.AllStatuses.Values;
            var matched = currentStatuses.Any(s => s.Header.Json.id == statusId);
            if (!matched)
            {
                Log($"{unit.UnitName} does not have status '{statusId}'.");
                return;
            }

            StartCoroutine(unit.member.BattleRemoveStatus(statusId, unit, false, true, StatusEndReason.Removed));
            Log($"Removing status '{statusId}' from {unit.UnitName}.");
        };

        commands["addbattlemod"] = args =>
        {
            if (args.Length < 3)
            {
                Log("Usage: addbattlemod <unitRef> <statId> <value> [type=Flat] [source=debug_console] -- unitRef supports ally#, enemy#, or name");
                return;
            }

            if (BattleController.Instance == null)
            {
                Log("BattleController not available. Use this command during battle.");
                return;
            }

            if (!TryGetBattleUnit(args[0], out var unit))
            {
                Log(GetBattleUnitNotFoundMessage(args[0]));
                return;
            }

            string statId = args[1];

            // float.TryParse without a culture argument uses the current culture, so the decimal
            // separator follows the system locale.
            if (!float.TryParse(args[2], out float value))
            {
                Log("Invalid value.");
                return;
            }

            var type = StatModifierType.Flat;
            // The type argument is optional and defaults to Flat. Enum.TryParse ignores case here
            // and also accepts numeric strings.
            if (args.Length >= 4 && !Enum.TryParse(args[3], ignoreCase: true, out type))
            {
                Log("Invalid modifier type. Use Flat, Percent, or Multiplier.");
                return;
            }

            // The source defaults to "debug_console". removebattlemod matches on type and source,
            // so the same values must be given there to remove the modifier.
            string source = args.Length >= 5 ? args[4] : "debug_console";

            unit.AddBattleModifier(statId, value, type, source);
            Log($"Added {type} modifier {value} to {statId} on {unit.UnitName} (source: {source}).");
        };

        commands["removebattlemod"] = args =>
        {
            if (args.Length < 2)
            {
                Log("Usage: removebattlemod <unitRef> <statId> [type=Flat] [source=debug_console] -- unitRef supports ally#, enemy#, or name");
                return;
            }

            if (BattleController.Instance == null)
            {
                Log("BattleController not available. Use this command during battle.");
                return;
            }

            if (!TryGetBattleUnit(args[0], out var unit))
            {
                Log(GetBattleUnitNotFoundMessage(args[0]));
                return;
            }

            string statId = args[1];
            var type = StatModifierType.Flat;
            // removebattlemod takes no value argument, so type and source are one position earlier
            // than in addbattlemod.
            if (args.Length >= 3 && !Enum.TryParse(args[2], ignoreCase: true, out type))
            {
                Log("Invalid modifier type. Use Flat, Percent, or Multiplier.");
                return;
            }

            string source = args.Length >= 4 ? args[3] : "debug_console";
            // Delegates to the helper, which reports only whether a matching modifier was found
            // and removed.
            bool removed = RemoveBattleModifier(unit, statId, type, source);
            if (removed)
                Log($"Removed {type} modifier on {statId} from {unit.UnitName} (source: {source}).");
            else
                Log($"No matching modifier on {unit.UnitName} for {statId} ({type}, source: {source}).");
        };

        commands["battle"] = args =>
        {
            if (args.Length < 1)
            {
                Log("Usage: battle <formationId>");
                return;
            }

            string formationId = args[0];
            // If EnterBattle returns true, it has handled the request and nothing else runs.
            // Otherwise the command needs TransitionManager to start the battle through a random
            // transition.
            if (MapPlayerTracker.EnterBattle(formationId, true))
                return;

            if (TransitionManager.Instance == null)
            {
                Log("TransitionManager not available.");
                return;
            }

            TransitionManager.Instance.PlayRandomBattleTransition(formationId);
        };

        commands["event"] = args =>
        {
            if (args.Length < 1)
            {
                Log("Usage: event <eventId>   (e.g. event weird_encounter)");
                return;
            }

            string eventId = args[0];
            // The event must exist as StreamingAssets/Data/Events/<eventId>.json; only the file's
            // existence is checked here.
            if (!File.Exists(Path.Combine(Application.streamingAssetsPath, "Data", "Events", $"{eventId}.json")))
            {
                Log($"No event '{eventId}' in Data/Events.");
                return;
            }

            MapPlayerTracker tracker = MapPlayerTracker.Instance;
            if (tracker == null)
            {
                Log("Open the map first (start or continue a run).");
                return;
            }

            // Map input stays locked while the event screen is open. The callback given to Show is
            // the only place the lock is released.
            tracker.Locked = true;
            EventScreenController.Show(eventId, () => tracker.Locked = false);
            Log($"Opened event '{eventId}'. Close the console (`) to play it.");
        };

        commands["loadroom"] = args =>
        {
            if (args.Length < 1)
            {
                Log("Usage: loadroom <roomId>");
                return;
            }

            string roomId = args[0];

            // Rooms stored as JSON under Data/Rooms open in the editor map. Any other id is passed
            // straight to EnterField. This is also how loadfloor's stitched output file is opened.
            if (File.Exists(Path.Combine(Application.streamingAssetsPath, "Data", "Rooms", $"{roomId}.json")))
                GameFlowController.Instance.EnterEditorMap(roomId);
            else
                GameFlowController.Instance.EnterField(roomId);
        };
		commands["simulatefloor"] = args =>
		{
            if (args.Length < 1)
            {
                Log("Usage: simulatefloor <floorNumber> [partySize]");
                return;
            }

            // Floor numbers below 1 are rejected, and so is anything that is not a number.
            if (!int.TryParse(args[0], out int floorNumber) || floorNumber < 1)
            {
                Log("Invalid floor number.");
                return;
            }

            ExpeditionState expedition = ExpeditionState.Instance;
            if (expedition == null)
            {
                Log("ExpeditionState not available.");
                return;
            }

            // The party size is never below 4. It defaults to the current party count, and a
            // parsable second argument replaces that. Example: with a current party of 2,
            // "simulatefloor 5" uses 4, "simulatefloor 5 6" uses 6, and "simulatefloor 5 3" uses
            // 4.
            int requestedPartySize = Mathf.Max(4, expedition.party?.PartyMembers?.Count ?? 0);
            if (args.Length >= 2 && int.TryParse(args[1], out int parsedPartySize))
                requestedPartySize = Mathf.Max(4, parsedPartySize);

            var simulation = PartyProgressionSimulator.CreatePartyThroughFloorDetailed(floorNumber, requestedPartySize, null);
            // Fallbacks make sure the party and its member list are never null before they are
            // copied into the expedition.
            Party simulatedParty = simulation.Party ?? new Party { PartyMembers = new List<PartyMember>() };

            if (simulatedParty.PartyMembers == null)
                simulatedParty.PartyMembers = new List<PartyMember>();

            if (expedition.party == null)
                expedition.party = new Party();

            // The current members are replaced wholesale. The globally unlocked jobs are cleared
            // before SyncJobsAcrossParty runs, so job state is rebuilt from the simulated party
            // alone.
            expedition.party.PartyMembers = simulatedParty.PartyMembers;
            expedition.GloballyUnlockedJobs?.Clear();
            expedition.SyncJobsAcrossParty();

            // Run counters are taken from the simulation or reset, and the current room, floor and
            // formation are cleared, so no earlier location is left attached to the simulated run.
            expedition.currentFloorNumber = floorNumber;
            expedition.TotalExpAwarded = simulation.TotalExp;
            expedition.TotalJpAwarded = simulation.TotalJp;
            expedition.BattlesCompleted = simulation.BattlesSimulated;
            expedition.RunTimeSeconds = 0f;
            expedition.floorStepCount = 0;
            expedition.currentRoom = string.Empty;
            expedition.currentFloor = null;
            expedition.currentFormation = string.Empty;

            FieldMenu.Instance?.RefreshPartyList();
            FloorCounterUI.Instance?.UpdateDisplay(expedition.currentFloorNumber);

            Log($"Simulated progression through floor {floorNumber}. Party members: {expedition.party?.PartyMembers?.Count ?? 0}, EXP: {expedition.TotalExpAwarded}, JP: {expedition.TotalJpAwarded}, battles: {expedition.BattlesCompleted}.");
        };

        commands["loadfloor"] = args =>
		{
            if (args.Length < 1)
                {
                    Log("Usage: loadfloor <roomCount> [poolId] [offset]");
                    return;
                }
                if (!int.TryParse(args[0], out int roomCount))
                {
                    Log("Invalid roomCount");
                    return;
                }
                // Rules are looked up for the floor after the current one. Room, fight and exit
                // settings are copied from them into a temporary rule, with fixed defaults where
                // no rules exist.
                var rules = FloorRules.GetRulesForFloor(ExpeditionState.Instance.currentFloorNumber + 1);
                // A second argument picks the room pool. Without it, the rules' pool is used, or
                // "act1_dungeon_1" when that is empty.
                string poolId = args.Length >= 2
                    ? args[1]
                    : (string.IsNullOrEmpty(rules?.room_pool) ? "act1_dungeon_1" : rules.room_pool);
                var tempRule = new FloorRules.Rule
                {
                    room_pool = poolId,
                    fight_pool = rules?.fight_pool ?? string.Empty,
                    exit_pool = rules?.exit_pool ?? string.Empty,
                    num_fights = rules?.num_fights ?? 0,
                    exit_range = rules?.exit_range ?? new[] { 1, 1 }
                };
                // The offset setting defaults to the gameplay option, or true when settings are
                // absent. If a third argument is given and cannot be parsed, bool.TryParse writes
                // false into offset.
                bool offset = MasterSettings.Instance?.gameplayOptions?.offsetRooms ?? true;
                if (args.Length >= 3) bool.TryParse(args[2], out offset);

                // After generation, the floor number is forced to 1 and the step count reset,
                // whatever floor the rules were taken from. The player starts in the floor's spawn
                // room.
                var floor = FloorGenerator.Generate(tempRule, roomCount);
                ExpeditionState.Instance.currentFloor       = floor;
                ExpeditionState.Instance.floorStepCount = 0;
                ExpeditionState.Instance.currentFloorNumber = 1;
                floor.currentRoomIndex = floor.spawnRoomIndex;
				
				// If the rooms stitch into a single map, that map is saved and opened in the
				// editor. Otherwise the command falls back to entering the spawn room alone.
				var stitched = FloorGenerator.StitchRooms(
					floor,
					offset,
					floor.anchorPoints
				);

				if (stitched != null)
				{
					string dir = Path.Combine(Application.streamingAssetsPath, "Data", "Rooms");
					Directory.CreateDirectory(dir);
					string path = Path.Combine(dir, "_stitched_floor.json");
					// The stitched map is written to Data/Rooms/_stitched_floor.json, overwriting
					// any earlier one. A Lua file with the same name containing "return {}" is
					// created only if none exists yet.
					File.WriteAllText(path, JsonUtility.ToJson(stitched, prettyPrint: true));
					string luaPath = Path.ChangeExtension(path, ".lua");
					if (!File.Exists(luaPath))
						File.WriteAllText(luaPath, "return {}\n");
					GameFlowController.Instance.EnterEditorMap("_stitched_floor");
				}
				else if (floor.roomIds.Count > 0)
                {
                    // The fallback records the spawn room as currentRoom before entering it, so
                    // whichroom reports it.
                    ExpeditionState.Instance.currentRoom = floor.roomIds[floor.spawnRoomIndex];
                    GameFlowController.Instance.EnterField(floor.roomIds[floor.spawnRoomIndex]);
                }
                else
                {
                    Log("Generated floor had no rooms");
                }
        };

        commands["reloadlua"] = args =>
        {
            if (GameDatabase.Instance == null)
            {
                Log("GameDatabase not available.");
                return;
            }

            // Only the null check guards the reload; the database does the rest.
            GameDatabase.Instance.ReloadLuaContent();
            Log("Reloaded Lua scripts from disk.");
        };
    }

    /// <summary>
    /// Matches the whole name ignoring case and returns the first such member. It returns null when
    /// there is no expedition, no party or no match.
    /// </summary>
    private PartyMember FindPartyMember(string name)
    {
        var party = ExpeditionState.Instance?.party?.PartyMembers;
        if (party == null) return null;

        return party.Find(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves a token against the live battle. An index prefix is tried first, and then an exact
    /// name ignoring case. It returns false outside battle or for a blank token.
    /// </summary>
    private bool TryGetBattleUnit(string token, out BattleUnit unit)
    {
        unit = null;
        if (BattleController.Instance == null || string.IsNullOrWhiteSpace(token))
            return false;

        var allyUnits = BattleController.Instance.playerUnits.Cast<BattleUnit>().ToList();
        var enemyUnits = BattleController.Instance.enemyUnits.Cast<BattleUnit>().ToList();

        string lowered = token.ToLowerInvariant();

        // Returns a unit only when the token starts with the prefix and the rest parses to an
        // index inside the list. A non-numeric remainder or an index out of range returns null, so
        // matching goes on to the next prefix.
        BattleUnit TryIndex(List<BattleUnit> list, string prefix)
        {
            if (!lowered.StartsWith(prefix)) return null;
            if (int.TryParse(lowered.Substring(prefix.Length), out int index) && index >= 0 && index < list.Count)
                return list[index];
            return null;
        }

        // The longer prefixes are tried before the single letters. Example: "ally2" matches "ally"
        // with index 2, "a1" fails "ally", "player" and "p" and then matches "a" with index 1, and
        // "e0" is enemy 0. A name such as "paladin" starts with "p" but has no number after it, so
        // it reaches the name search.
        unit = TryIndex(allyUnits, "ally") ?? TryIndex(allyUnits, "player") ?? TryIndex(allyUnits, "p") ?? TryIndex(allyUnits, "a") ??
               TryIndex(enemyUnits, "enemy") ?? TryIndex(enemyUnits, "e");

        if (unit == null)
        {
            // The name search looks through allies before enemies and uses the untouched token, so
            // the first unit whose name matches ignoring case is returned.
            unit = allyUnits.Concat(enemyUnits)
                .FirstOrDefault(u => u != null && !string.IsNullOrEmpty(u.UnitName) && u.UnitName.Equals(token, StringComparison.OrdinalIgnoreCase));
        }

        return unit != null;
    }

    /// <summary>
    /// Removes one modifier that matches the stat, type and source. It returns false for a missing
    /// target or a blank stat id.
    /// </summary>
    private bool RemoveBattleModifier(BattleUnit target, string statId, StatModifierType type, string source)
    {
        if (target == null || string.IsNullOrWhiteSpace(statId))
            return false;

        // Reflection looks for an instance method named RemoveBattleModifier, public or not, with
        // exactly a string, StatModifierType and string signature. If found, its bool result is
        // returned. If the call throws, the error is logged and the result is false.
        var method = target.GetType().GetMethod("RemoveBattleModifier", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(string), typeof(StatModifierType), typeof(string) }, null);
        if (method != null)
        {
            try
            {
                return (bool)method.Invoke(target, new object[] { statId, type, source });
            }
            catch (Exception ex)
            {
                Log($"RemoveBattleModifier invocation failed: {ex.Message}");
                return false;
            }
        }

        // attempt fallback for direct field usage
        var modifiersList = target.battleModifiers;
        if (modifiersList == null) return false;

        // The fallback lowercases the stat id, but the source must match exactly, case included.
        // Only the first matching modifier is removed, so duplicates need repeated calls.
        var found = modifiersList.FirstOrDefault(mod => mod.StatId == statId.ToLowerInvariant() && mod.Type == type && mod.Source == source);
        if (found == null) return false;

        modifiersList.Remove(found);
        // HP and MP are capped at the maximums that apply after the removal. Example: if MaxHP
        // falls from 120 to 100, a CurrHP of 115 becomes 100.
        target.CurrHP = Mathf.Min(target.CurrHP, target.MaxHP);
        target.CurrMP = Mathf.Min(target.CurrMP, target.MaxMP);
        return true;
    }

    /// <summary>
    /// Builds the "not found" message, listing every live unit with the exact token that would
    /// select it.
    /// </summary>
    private string GetBattleUnitNotFoundMessage(string attempted)
    {
        string Describe(List<BattleUnit> units, string prefix)
        {
            var names = new List<string>();
            for (int i = 0; i < units.Count; i++)
            {
                if (units[i] == null) continue;
                // The index i is the unit's position in the full list, including skipped null
                // slots, so "ally2:Name" can be typed back as "ally2" even if slot 1 is null.
                names.Add($"{prefix}{i}:{units[i].UnitName}");
            }
            if (names.Count == 0)
                return "none";
            return string.Join(", ", names);
        }

        if (BattleController.Instance == null)
            return $"Battle unit '{attempted}' not found (no active battle).";

        var allyUnits = BattleController.Instance.playerUnits.Cast<BattleUnit>().ToList();
        var enemyUnits = BattleController.Instance.enemyUnits.Cast<BattleUnit>().ToList();

        return $"Battle unit '{attempted}' not found. Allies: {Describe(allyUnits, "ally")}; Enemies: {Describe(enemyUnits, "enemy")}.";
    }


    /// <summary>
    /// A coroutine that enters a room through GameFlowController, waits until the field scene is
    /// ready, and then moves the player to the center of the ground tilemap. Each step is logged.
    /// </summary>
    private IEnumerator LoadRoomCentered(string roomId, bool isEditor)
    {
        Log($"[LoadRoomCentered] Starting load for '{roomId}', editor={isEditor}");

        if (isEditor)
            GameFlowController.Instance.EnterEditorMap(roomId);
        else
            GameFlowController.Instance.EnterField(roomId);

        Log("[LoadRoomCentered] Waiting for FieldSceneLoader...");
        // Waits frame by frame until a FieldSceneLoader exists and reports IsReady. This never
        // times out, so it keeps waiting for as long as that stays false.
        while (!FieldSceneLoader.Instance || !FieldSceneLoader.Instance.IsReady)
            yield return null;

        Log("[LoadRoomCentered] FieldSceneLoader ready.");
        yield return null; // wait one extra frame for Awake/Start to complete
        yield return null;

        // Either object may be missing. Each missing one is logged, and the teleport happens only
        // when both are found.
        var player = FindObjectOfType<RoomPlayerController>();
        var ground = FloorController.Instance?.groundTilemap;

        if (player == null)
            Log("[LoadRoomCentered] RoomPlayerController not found.");
        if (ground == null)
            Log("[LoadRoomCentered] groundTilemap not found.");

        if (player && ground)
        {
            var beforeTele = player.transform.position;
            // The tilemap's local bounds center is converted to world space, snapped to the cell
            // containing it, and then turned back into that cell's world center. The player
            // therefore lands in the middle of a tile, not on a cell edge.
            var worldTile = ground.transform.TransformPoint(ground.localBounds.center);
            var cell = ground.WorldToCell(worldTile);

            Log($"[LoadRoomCentered] Teleporting to cell {cell}");
            player.transform.position = ground.GetCellCenterWorld(cell);
            Log($"[LoadRoomCentered] Player moved from {beforeTele} to {player.transform.position}");
        }

        Log("Loaded '" + roomId + "' at map center.");
    }
}
