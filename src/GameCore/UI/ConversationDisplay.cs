/*
 * Plays a conversation between one or two participants, or more, on two side panels. Show records
 * the event in the session, fills the panels, opens the menu and starts the RunConversation
 * coroutine. The coroutine walks the lines, checks requirements, types text, waits at branches for
 * a choice and applies story flags, journal entries and emotions. The coroutine and the UI
 * callbacks share state: ChoicePerformed sets chosenResponse to end a branch wait,
 * TextAnimFinished clears waitingTextAnimation, and currentSide and currentLine feed the hover
 * previews. displayedCharacter maps each panel to a character so that emotions can find their
 * panel. The exit button appears when the lines run out or a branch has no usable response, and it
 * closes the menu.
 */
using System.Collections;
using System.Collections.Generic;
using NorviVan;
using NorviVan.Conversations;
using NorviVan.UI;
using DG.Tweening;
using Febucci.UI;
using TMPro;
using UnityEngine;
using Rewired;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace NorviVan
{
public class ConversationDisplay : MonoBehaviour
{
    /// <summary>
    /// Widgets for one panel. lastEmotion records what ShowEmotion last showed, so the coroutine
    /// can hide panels that got no emotion in the current step.
    /// </summary>
    [System.Serializable]
    class ConversationSideDisplay
    {
        public Image portrait;
        public TextMeshProUGUI emotionBox;
        public TextMeshProUGUI nameBox;
        public TextMeshProUGUI body;
        public TextAnimatorPlayer textAnim;
        public GameObject thinkBox;
        public TMP_Text responseHeader;
        public DataItemContainer responseContainer;

        public Emotion lastEmotion;
    }
    /// <summary>
    /// Indexed by region, 0 or 1, in parallel with the two-slot displayedCharacter array. Loops use
    /// the same index into both arrays.
    /// </summary>
    [SerializeField]
    ConversationSideDisplay[] sideDisplay;

    ConversationEngine.TriggeredConversationEvent currentConversation;

    /// <summary>
    /// The character shown in each panel. RunConversation replaces this array when it starts.
    /// </summary>
    PlayerCharacter[] displayedCharacter = new PlayerCharacter[2];

    public TextMeshProUGUI header;
    public LocalizedString emotionStartedMessage,
                           emotionFeltMessage,
                           emotionStoppedMessage,
                           endConversationMessage,
                           conversationHeaderMessage,
                           ruminationHeaderMessage,
                           ruminationEndButtonMessage;

    public GameObject exitButton;
    public GameObject answerCompartment, extraSpacingCompartment;
    /// <summary>
    /// True when there is a single participant. It selects the header and the exit button label.
    /// </summary>
    bool isRumination;

    /// <summary>
    /// Hides the exit button and clears every panel's text, thinking box, response list and emotion
    /// box, so a new conversation starts from a blank display.
    /// </summary>
    void ResetData()
    {
        exitButton.gameObject.SetActive(false);
        foreach (ConversationSideDisplay c in sideDisplay)
        {
            c.emotionBox.text = "";
            c.body.text = "";
            c.thinkBox.SetActive(false);
            c.responseContainer.gameObject.SetActive(false);
            c.responseHeader.gameObject.SetActive(false);
            c.emotionBox.gameObject.SetActive(false);
        }
    }
    /// <summary>
    /// Set before each ShowText call and cleared by TextAnimFinished. The coroutine polls it every
    /// frame.
    /// </summary>
    bool waitingTextAnimation;
    /// <summary>
    /// Null while a branch waits. ChoicePerformed assigns it, which ends the WaitWhile.
    /// </summary>
    ConversationChoiceData chosenResponse;

    /// <summary>
    /// Participant index of the current speaker. ChoiceHovered also reads it for emotion changes
    /// that have no explicit side.
    /// </summary>
    int currentSide;
    ConversationLine currentLine;


    private Rewired.Player player = null;

    /// <summary>
    /// The Rewired player 0 is used only to read button 1, which skips the typewriter.
    /// </summary>
    private void OnEnable()
    {
        player = ReInput.players.GetPlayer(0);
    }

    /// <summary>
    /// Binds a character to a panel region. A missing config gives an empty name, and a character
    /// with health 0 or less gets a near-black portrait tint.
    /// </summary>
    void FillCharacterInfo(PlayerCharacter pc, CombatUnitConfig character, int region)
    {
        ConversationSideDisplay sd = sideDisplay[region];

        displayedCharacter[region] = pc;
        sd.nameBox.text = character?.NameWithFallback ?? "";
        sd.portrait.sprite = ResourceManager.instance.GetBigPortrait(character, false);
        sd.portrait.color = pc.health > 0 ? Color.white : new Color(0.1f, 0.1f, 0.1f, 1);
    }

    public void Show(ConversationEngine engine, GameSession session, ConversationEngine.TriggeredConversationEvent conversation, ResourceManager resources)
    {
        currentConversation = conversation;
        // One participant means a rumination: the answer compartment is hidden and the rumination
        // header is used.
        isRumination = conversation.participants.Count == 1;
        CombatData cData = GameData.instance.combatData;
        // The event ID is stored in the session before anything is displayed, so it counts as
        // triggered even if the conversation is closed early.
        session.triggeredConversations.Add(conversation.eventData.ID);

        CombatUnitConfig[] participantConfig = new CombatUnitConfig[conversation.participants.Count];
        for (int i = 0; i < conversation.participants.Count; i++)
        {
            participantConfig[i] = cData.units.ItemById(conversation.participants[i].combatID);
        }
        if (conversation.participants.Count == 1)
        {
            answerCompartment.gameObject.SetActive(false);
            header.text = ruminationHeaderMessage.GetLocalizedString();
        }
        else
        {
            answerCompartment.gameObject.SetActive(true);
            extraSpacingCompartment.gameObject.SetActive(false);
            header.text = conversationHeaderMessage.GetLocalizedString();
        }
        ResetData();
        // Participant 0 takes region 0 and participant 1 takes region 1. Any further speaker is
        // swapped in later by RunConversation.
        FillCharacterInfo(conversation.participants[0], participantConfig[0], 0);
        if (participantConfig.Length > 1)
            FillCharacterInfo(conversation.participants[1], participantConfig[1], 1);

        GetComponent<SimpleMenu>().Open();

        // The menu is opened before the coroutine starts, so the panels are active when the first
        // line is typed.
        StartCoroutine(RunConversation(engine, session, conversation, participantConfig));
    }

    IEnumerator RunConversation(ConversationEngine engine, GameSession session, ConversationEngine.TriggeredConversationEvent conversation, CombatUnitConfig[] participantConfig)
    {
        ConversationEvent ev = conversation.eventData;
        List<PlayerCharacter> participants = conversation.participants;

        // Starts with the event's lines and is replaced by a chosen response's followup. A null
        // followup ends the loop.
        ConversationLine[] currentLines = ev.lines;
        int currentStep = 0;
        currentSide = 0;

        // Rebuilt from the first two participants so the region lookup below matches the panels
        // filled in Show.
        displayedCharacter = new PlayerCharacter[2];
        // Starts at 1 so the first unseen speaker is swapped into region 0, because 1 - 1 = 0.
        int lastRegion = 1;

        for (int i = 0; i < 2 && i < participants.Count; i++)
        {
            displayedCharacter[i] = participants[i];
        }

        // The per-line CURRENT_PC and OTHER_PC entries are added to the context returned by Copy.
        // They start as null and are overwritten for every line before requirements are checked.
        Expression.EvalContext context = SessionRuntime.instance.ExpressionContext.Copy();
        context.Add("CURRENT_PC", null);
        context.Add("OTHER_PC", null);

        while (currentLines != null && currentStep < currentLines.Length)
        {
            ConversationLine line = currentLines[currentStep];
            currentLine = line;
            // A negative side keeps currentSide, which the previous iteration advanced to
            // nextSide, so unassigned lines alternate speakers. An explicit side wraps by the
            // participant count: side 3 with two participants gives 1, and any side with one
            // participant gives 0.
            if (line.side >= 0)
            {
                currentSide = line.side % participants.Count;
            }
            PlayerCharacter currentPlayer = participants[currentSide];
            // With two participants 0 becomes 1 and 1 becomes 0. With one participant it is always
            // 0, so OTHER_PC is the speaker.
            int nextSide = (currentSide + 1) % conversation.participants.Count;
            context.Add("CURRENT_PC", currentPlayer);
            context.Add("OTHER_PC", participants[nextSide]);
            if (engine.CheckRequirements(line.requirements, session, currentPlayer, context))
            {
                // Reuses the panel already showing the speaker. Otherwise the panel opposite the
                // last one used is refilled. For example, if lastRegion is 0 and a third
                // participant speaks, region 1 is replaced.
                if (displayedCharacter[0] == currentPlayer)
                {
                    lastRegion = 0;
                }
                else if (displayedCharacter[1] == currentPlayer)
                {
                    lastRegion = 1;
                }
                else
                {
                    lastRegion = 1 - lastRegion;
                    FillCharacterInfo(currentPlayer, participantConfig[currentSide], lastRegion);
                }
                ConversationSideDisplay display = sideDisplay[lastRegion];

                if (line is ConversationBranch branch)
                {
                    // Check if any responses are enabled
                    List<ConversationChoiceData> choices = new();

                    // Unusable choices are still passed to the container, with usable set to
                    // false. Only the usable ones are counted.
                    int usableResponses = 0;
                    foreach (ConversationResponse response in branch.options)
                    {
                        ConversationChoiceData choice = new()
                        {
                            response = response,
                            usable = engine.CheckRequirements(response.requirements, session, currentPlayer, context),
                        };
                        if (choice.usable)
                            usableResponses++;
                        choices.Add(choice);
                    }
                    // The conversation ends here without applying this branch line's results.
                    if (usableResponses == 0)
                    {
                        // No responses available, just end the conversation
                        EnableExitButton();
                        yield break;
                    }
                    display.thinkBox.SetActive(true);
                    display.responseHeader.gameObject.SetActive(true);
                    display.body.gameObject.SetActive(false);

                    display.responseContainer.SetData(choices);
                    display.responseContainer.gameObject.SetActive(true);

                    chosenResponse = null;

                    // Polls every frame until ChoicePerformed supplies a choice.
                    yield return new WaitWhile(() => chosenResponse == null);

                    display.responseContainer.gameObject.SetActive(false);
                    display.responseHeader.gameObject.SetActive(false);
                    display.body.gameObject.SetActive(true);
                    display.thinkBox.SetActive(false);


                    // Show response
                    waitingTextAnimation = true;
                    display.textAnim.ShowText(chosenResponse.response.text.GetLocalizedString());
                    // Pressing button 1 only speeds up the typewriter. The loop still waits for
                    // TextAnimFinished to clear the flag.
                    while (waitingTextAnimation)
                    {
                        if (player?.GetButtonDown(1) ?? false)
                        {
                            display.textAnim.SkipTypewriter();
                        }
                        yield return null;
                    }
                    // Clears the markers so that after the results are applied, only panels that
                    // received an emotion in this step keep it. The loop after the results hides
                    // the rest.
                    foreach (ConversationSideDisplay d in sideDisplay)
                    {
                        d.lastEmotion = Emotion.None;
                    }
                    ApplyConversationResults(line, conversation, currentSide, session, context);
                    // The response is applied after the line. Its flags run last, and its emotion
                    // for a character replaces the line's emotion in that panel.
                    ApplyConversationResults(chosenResponse.response, conversation, currentSide, session, context); // Response overwrites conversation requests
                    int displayIdx = 0;
                    foreach (ConversationSideDisplay d in sideDisplay)
                    {
                        if (d.lastEmotion == Emotion.None && displayIdx < currentConversation.participants.Count)
                            ShowEmotion(currentConversation.participants[displayIdx], Emotion.None);
                        displayIdx++;
                    }
                    // Jumps into the response's followup at step 0. The rest of the original line
                    // array is not resumed.
                    currentLines = chosenResponse.response.followup;
                    currentStep = 0;
                }
                else
                {
                    display.thinkBox.SetActive(false);
                    display.responseContainer.gameObject.SetActive(false);
                    display.responseHeader.gameObject.SetActive(false);
                    display.body.gameObject.SetActive(true);

                    waitingTextAnimation = true;
                    display.textAnim.ShowText(line.text.GetLocalizedString());
                    while (waitingTextAnimation)
                    {
                        if (player?.GetButtonDown(1) ?? false)
                        {
                            display.textAnim.SkipTypewriter();
                        }
                        yield return null;
                    }
                    foreach (ConversationSideDisplay d in sideDisplay)
                    {
                        d.lastEmotion = Emotion.None;
                    }
                    ApplyConversationResults(line, conversation, currentSide, session, context);
                    int displayIdx = 0;
                    foreach (ConversationSideDisplay d in sideDisplay)
                    {
                        if (d.lastEmotion == Emotion.None && displayIdx < currentConversation.participants.Count)
                            ShowEmotion(participants[displayIdx], Emotion.None);
                        displayIdx++;
                    }
                    // Only non-branch lines advance the step. A branch instead switches to a new
                    // line array.
                    currentStep++;
                }
            }
            else if (line.side >= 0)
            {
                currentStep++;
            }
            // The speaker alternates on every iteration, including after a failed check.
            currentSide = nextSide;
        }
        EnableExitButton();
    }

    /// <summary>
    /// Finds the panel showing the target and ignores characters who have no panel. A real emotion
    /// fades its text in from transparent over 0.5 s, and None hides the box. lastEmotion is
    /// recorded in both cases.
    /// </summary>
    void ShowEmotion(PlayerCharacter target, Emotion emotion)
    {
        ConversationSideDisplay display = null;
        for (int i = 0; i < sideDisplay.Length; i++)
        {
            // If both panels held the same character, the later index wins.
            if (displayedCharacter[i] == target)
            {
                display = sideDisplay[i];
            }
        }
        if (display == null)
            return;

        if (emotion != Emotion.None)
        {
            display.emotionBox.gameObject.SetActive(true);
            display.emotionBox.color = Util.MakeTransparent(display.emotionBox.color);
            // The message key is built from the enum name, for example emotions/None is never
            // requested because None takes the other path.
            display.emotionBox.text = LocalizedMessage.GetMessage($"emotions/{emotion}");
            display.emotionBox.DOFade(1, 0.5f).SetEase(Ease.InSine);
        }
        else
        {
            display.emotionBox.gameObject.SetActive(false);
        }
        display.lastEmotion = emotion;
    }

    /// <summary>
    /// Only clears the boxes. lastEmotion markers are left unchanged.
    /// </summary>
    void ClearEmotion()
    {
        foreach (ConversationSideDisplay d in sideDisplay)
        {
            d.emotionBox.text = "";
            d.emotionBox.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Applies story flags, then the journal log, then emotions. An emotion targets change.side
    /// when it is 0 or more, otherwise defaultSide, wrapped by the participant count: side 2 with
    /// two participants targets participant 0.
    /// </summary>
    void ApplyConversationResults(ConversationLine line, ConversationEngine.TriggeredConversationEvent conv, int defaultSide, GameSession session, Expression.EvalContext context)
    {
        // Apply requested story flags
        if (line.storyFlags != null)
        {
            foreach (MapEventBranch.StoryFlagAction storyFlag in line.storyFlags)
            {
                storyFlag.ApplyTo(session);
            }
        }
        if (line.log != null)
        {
            // The log is localized with the line's context, so it can use the current CURRENT_PC
            // and OTHER_PC values.
            session.storyJournal.AppendPlainTextRecord(line.log.GetLocalizedString(context));
        }
        // Trigger emotions
        if (line.emotionChanges != null)
        {
            foreach (EmotionChange change in line.emotionChanges)
            {
                int target = defaultSide;
                if (change.side >= 0)
                {
                    target = change.side;
                }
                PlayerCharacter character = conv.participants[target % conv.participants.Count];

                // FeelEmotion changes the character itself, while ShowEmotion only updates the
                // panel.
                character.FeelEmotion(change.emotion);
                ShowEmotion(character, change.emotion);
            }
        }
    }

    /// <summary>
    /// Ends the typing wait loops in RunConversation.
    /// </summary>
    public void TextAnimFinished()
    {
        waitingTextAnimation = false;
    }

    public void EnableExitButton()
    {
        exitButton.gameObject.SetActive(true);

        // The button's integer argument is 0, and ChoiceDoneClose ignores it.
        exitButton.GetComponent<ChoiceButton>().Init(
                isRumination ? ruminationEndButtonMessage.GetLocalizedString() : endConversationMessage.GetLocalizedString(),
                0,
                ChoiceDoneClose);
    }

    /// <summary>
    /// Releases the branch wait in RunConversation and removes any hover preview emotions.
    /// </summary>
    public void ChoicePerformed(ConversationChoiceData data)
    {
        chosenResponse = data;
        ClearEmotion();
    }

    /// <summary>
    /// Previews a choice's emotions without applying them. It resets the markers, shows the
    /// response's changes, then the line's changes, and then hides every panel that got no preview.
    /// </summary>
    public void ChoiceHovered(ConversationChoiceData data)
    {
        EmotionChange[] oc = data.response?.emotionChanges;
        foreach (ConversationSideDisplay d in sideDisplay)
        {
            d.lastEmotion = Emotion.None;
        }
        if (oc != null)
        {
            foreach (EmotionChange change in oc)
            {
                int target = currentSide;
                if (change.side >= 0)
                {
                    target = change.side % currentConversation.participants.Count;
                }
                PlayerCharacter character = currentConversation.participants[target];

                ShowEmotion(character, change.emotion);
            }
        }
        // The line's changes are shown after the response's, so in the preview a line change for
        // the same character replaces the response's. When results are applied the order is
        // reversed.
        oc = currentLine?.emotionChanges;
        if (oc != null)
        {
            foreach (EmotionChange change in oc)
            {
                int target = currentSide;
                if (change.side >= 0)
                {
                    target = change.side % currentConversation.participants.Count;
                }
                PlayerCharacter character = currentConversation.participants[target];

                ShowEmotion(character, change.emotion);
            }
        }
        int i = 0;
        foreach (ConversationSideDisplay d in sideDisplay)
        {
            if (d.lastEmotion == Emotion.None && i < currentConversation.participants.Count)
                ShowEmotion(currentConversation.participants[i], Emotion.None);
            i++;
        }
    }

    /// <summary>
    /// Hides the preview boxes when the pointer leaves a choice.
    /// </summary>
    public void ChoiceHoverEnd(ConversationChoiceData data)
    {
        ClearEmotion();
    }


    /// <summary>
    /// The integer from ChoiceButton is ignored. Any press closes the menu.
    /// </summary>
    public void ChoiceDoneClose(int unused)
    {
        Close();
    }

    public void Close()
    {
        GetComponent<SimpleMenu>().Close();
    }
}
}
