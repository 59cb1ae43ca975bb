/*
 * Drives Level1Scene through its UI as a player would. It registers three sentence steps, clicks
 * word cards into slots and presses VerifyButton. An owl object is expected under the builder
 * while a check runs. Slot results are read from the sprite on each slot's character container.
 * Tests cover a full playthrough into level 2, wrong-order feedback with the shake and redo, the
 * rules for filling and emptying slots, and the first-card guide. The hint panel is covered too.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Level1Scene;

public class Level1Tests : GameTest
{
    private const string B = "Level1Canvas/SentenceBuilder";
    private const string Feedback = "Level1Canvas/Feedback/FeedbackPanel";

    private static readonly WordOption Wo = Word("我", "wǒ"), Shi = Word("是", "shì"), Xue = Word("学生", "xué sheng");

    private void Open()
    {
        // Each step gives the sentence, its own wrong-answer feedback (null falls back to "再想想！",
        // as the second test shows), the correct cards in order, and extra cards. The first step
        // therefore holds two "我" cards, and the third step needs "谢" twice.
        Register(
            Step("我是学生", null, new[] { Wo, Shi, Xue }, Word("你", "nǐ"), Word("我", "wǒ")),
            Step("他很高", "他在前面，再试试！", new[] { Word("他", "tā"), Word("很", "hěn"), Word("高", "gāo") }, Word("矮", "ǎi")),
            Step("谢谢你", null, new[] { Word("谢", "xiè"), Word("谢", "xiè"), Word("你", "nǐ") }));
        // One more frame after OpenScene's own frame, before the tests read the builder.
        OpenScene(Name);
        EngineHost.RunFrame();
    }

    private static WordCardUI[] Bank() => Obj(B + "/WordBankContainer").GetComponentsInChildren<WordCardUI>();

    private static WordCardUI Card(string character) => Bank().First(c => c.Character == character);

    /// <summary>Clicks the first card of each character that is not used yet.</summary>
    private static void Pick(params string[] characters)
    {
        // Taking the first unused card means a repeated character such as "谢" goes to a second
        // card rather than clicking the same one twice.
        foreach (var c in characters)
            EngineHost.Click(Bank().First(w => w.Character == c && !w.IsUsed).transform.Find("SelectButton"));
    }

    private static SentenceSlotUI[] Slots() => Obj(B + "/SlotsContainer").GetComponentsInChildren<SentenceSlotUI>();

    private static Sprite[] Marks() => Slots().Select(s => s.CharacterContainer.GetComponent<Image>().sprite).ToArray();

    private static void Check()
    {
        Click(B + "/VerifyButton");
        // The owl must appear as soon as Check is pressed, and the wait for it to go makes the
        // marks below final.
        Assert.NotNull(Obj(B).transform.Find("Owl(Clone)"));
        EngineHost.RunUntil(() => Obj(B).transform.Find("Owl(Clone)") == null);
    }

    [Fact]
    public void PlayThroughToLevelTwo()
    {
        Open();
        Assert.Equal("我是学生", Text(B + "/QuestionTitle"));
        Assert.True(Active("Level1Canvas/Step1/Current"));

        Pick("我", "是", "学生");
        Check();
        Assert.All(Marks(), m => Assert.Same(Prefabs.SlotCorrect, m));
        Assert.Equal("Next", Text(B + "/VerifyButton/Label"));
        Assert.True(Active(B + "/SentenceSpeakPanel"));

        // After a pass the same button, now labelled "Next", moves to the next step.
        Click(B + "/VerifyButton");
        EngineHost.RunFrame();
        Assert.Equal("他很高", Text(B + "/QuestionTitle"));
        Assert.True(Active("Level1Canvas/Step2/Current"));
        Assert.False(Active("Level1Canvas/Step1/Current"));
        Assert.Equal(3, Slots().Length);

        Pick("他", "很", "高");
        Check();
        Click(B + "/VerifyButton");
        EngineHost.RunFrame();

        // A character that the sentence holds twice is placed twice.
        Pick("谢", "谢", "你");
        Check();
        Click(B + "/VerifyButton");
        Assert.True(Active("Level1Canvas/SummaryPanel"));
        // The summary lists the first step's word "学生" and its sentence with "。" added.
        Assert.Equal("学生", Text("Level1Canvas/SummaryPanel/WordCards/SummaryWordCard(Clone)/Text"));
        Assert.Equal("我是学生。", Text("Level1Canvas/SummaryPanel/SentenceCards/SummarySentenceCard(Clone)/Text"));

        GoNext("Level1Canvas", 1, "Level2Scene");
        Assert.True(GameManager.Instance.Progress.IsLevelUnlocked(2));
    }

    [Fact]
    public void WrongOrderIsMarkedAndExplainedThenRedoEmptiesTheSlots()
    {
        Open();
        Pick("是", "我", "学生");
        Check();
        // "是我学生" against "我是学生" marks each slot by its position: the first two are wrong and "学生"
        // in the third is right.
        Assert.Equal(new[] { Prefabs.SlotIncorrect, Prefabs.SlotIncorrect, Prefabs.SlotCorrect }, Marks());
        Assert.True(Active(Feedback));
        Assert.Equal("再想想！", Text(Feedback + "/FeedbackText"));
        Assert.Equal("Check", Text(B + "/VerifyButton/Label"));

        var builder = Obj(B).transform;
        Vector3 rest = builder.localPosition;
        Click(Feedback + "/ConfirmButton");
        EngineHost.RunUntil(() => !Active(Feedback));
        EngineHost.RunFrames(3);
        // Confirming the feedback shakes the builder, so three frames later it is off its rest
        // position, and within 0.6 s it is back.
        Assert.NotEqual(rest, builder.localPosition);
        EngineHost.RunFor(0.6f);
        Assert.Equal(rest, builder.localPosition);
        Assert.False(Active(Feedback));

        Click(B + "/RedoButton");
        Assert.All(Slots(), s => Assert.False(s.IsFilled));
        Assert.All(Bank(), c => Assert.False(c.IsUsed));

        Pick("我", "是", "学生");
        Check();
        Click(B + "/VerifyButton");
        EngineHost.RunFrame();
        Pick("很", "他", "高");
        Check();
        // The second step's wrong answer shows that step's own feedback rather than the default.
        Assert.Equal("他在前面，再试试！", Text(Feedback + "/FeedbackText"));
    }

    [Fact]
    public void CheckWaitsForFullSlotsAndPlacedWordsGoBackOnClick()
    {
        Open();
        var verify = Obj(B + "/VerifyButton").GetComponent<Button>();
        Pick("我");
        Assert.False(verify.interactable);
        // Every "我" card is disabled, including the extra one, not only the card that was placed.
        Assert.All(Bank().Where(c => c.Character == "我"),
            c => Assert.False(c.transform.Find("SelectButton").GetComponent<Button>().interactable));

        Pick("是");
        EngineHost.Click(Slots()[0].transform.Find("Background"));
        Assert.False(Slots()[0].IsFilled);
        // Clicking a filled slot's background returns its word to the bank, and the other slots
        // keep their places, so "是" stays in the second slot.
        Assert.Equal("是", Slots()[1].Character);
        Assert.False(Card("我").IsUsed);

        Pick("我", "学生");
        // The next pick fills the empty first slot before the third, which restores the right
        // order.
        Assert.Equal(new[] { "我", "是", "学生" }, Slots().Select(s => s.Character));
        Assert.True(verify.interactable);

        Click("Level1Canvas/BackButton");
        EngineHost.RunUntil(() => EngineHost.ActiveScene == GameScenes.LevelSelection);
    }

    [Fact]
    public void GuideHighlightsTheFirstCardsExpandButtonUntilItIsClicked()
    {
        Open();
        var guide = Obj("GuideCanvas/Guide").GetComponent<HighlightGuide>();
        Assert.True(guide.IsValid);
        var first = Obj(B + "/WordBankContainer").transform.GetChild(0);
        Vector2 hole = first.Find("TopExpandButton/Image").position;

        var hits = new List<RaycastResult>();
        EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = hole }, hits);
        // A raycast at the first card's expand image reaches the image itself, while one elsewhere
        // is caught by the guide's overlay, so only that spot is clickable.
        Assert.Equal("Image", hits[0].gameObject.name);
        EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = new Vector2(100, 100) }, hits);
        Assert.Equal("Overlay", hits[0].gameObject.name);

        EngineHost.Click(first.Find("TopExpandButton"));
        Assert.False(Active("GuideCanvas/Guide"));
        Assert.False(guide.IsValid);
        // Clicking the highlighted button both dismisses the guide for good and opens that card's
        // hint panel.
        Assert.True(first.Find("HintPanel").gameObject.activeSelf);
    }

    [Fact]
    public void HintPanelOpensFromItsButtonClosesOnAPressOutsideAndItsStarFloats()
    {
        Open();
        var card = Card("是").transform;
        EngineHost.Click(card.Find("TopExpandButton"));
        Assert.True(card.Find("HintPanel").gameObject.activeSelf);
        Assert.Equal("en:是", card.Find("HintPanel/HintEngWord").GetComponent<TMPro.TMP_Text>().text);

        EngineHost.Click(card.Find("HintPanel/StarButton"));
        Assert.Contains("已收藏", Floating());

        // The guide canvas is turned off so the presses below reach the hint panel rather than the
        // overlay.
        Obj("GuideCanvas").SetActive(false);
        EngineHost.Press(card.Find("HintPanel").position);
        Assert.True(card.Find("HintPanel").gameObject.activeSelf);
        // A press inside the panel keeps it open, and only a press outside closes it.
        EngineHost.Press(new Vector2(1800, 100));
        Assert.False(card.Find("HintPanel").gameObject.activeSelf);
    }
}
