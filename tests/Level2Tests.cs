using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class Level2Tests : GameTest
{
    private const string C = "Level2Canvas";
    private const string Line = C + "/DialoguePanel/LineView";
    private const string Panel = C + "/DressUp/DressUpPanel";

    private void Open()
    {
        // Services must be configured before the scene opens, because OpenScene builds the
        // GameManager that the hook configures.
        UseServices();
        Level2Scene.Register();
        OpenScene(Level2Scene.Name);
    }

    private static Transform[] Choices() => Obj(Line + "/Choices").transform.Cast<Transform>().ToArray();

    /// <summary>
    /// After the first choice's reply, one click shows "请帮我换衣服吧。" and a second click ends the
    /// dialogue, as the dialogue test below shows step by step.
    /// </summary>
    private static void FinishDialogue()
    {
        ChooseFirst(C);
        Click(C + "/DialoguePanel");
        Click(C + "/DialoguePanel");
    }

    /// <summary>
    /// Two parents up from a category's first option card is the block that holds both that
    /// category's style cards and its color cards.
    /// </summary>
    private static Transform Block(string category) =>
        Obj(Panel + "/Options").GetComponentsInChildren<DressOptionCard>().First(c => c.CategoryKey == category).transform.parent.parent;

    private static DressOptionCard Style(string category, string key) =>
        Block(category).GetComponentsInChildren<DressOptionCard>().First(c => c.StyleKey == key);

    /// <summary>
    /// A style is chosen before its color, and colors are found by their shown name, such as "黑色".
    /// </summary>
    private static void Choose(string category, string style, string colorName)
    {
        EngineHost.Click(Style(category, style).transform.Find("SelectButton"));
        var color = Block(category).GetComponentsInChildren<ColorOptionCard>()
            .First(c => c.transform.Find("NameText").GetComponent<TMPro.TMP_Text>().text == colorName);
        EngineHost.Click(color.transform.Find("SelectButton"));
    }

    /// <summary>
    /// The label's color shows whether the outfit can be checked: grey (0.5, 0.5, 0.5) while a
    /// category is unchosen and white once all three are chosen.
    /// </summary>
    private static Color LabelColor => Obj(Panel + "/VerifyButton/Label").GetComponent<TMPro.TMP_Text>().color;
    private static Image Layer(string category) => Obj(Panel + "/PreviewCard/Layer-" + category).GetComponent<Image>();

    [Fact]
    public void PlayThroughFromTheDialogueToLevelThree()
    {
        Open();
        Assert.Equal(2, Choices().Length);
        Assert.False(Active(Line + "/DialogueTextArea"));

        FinishDialogue();
        Assert.False(Active(C + "/DialoguePanel"));
        Assert.True(Active(Panel));
        // Only the hair category is offered before Tab2 is clicked.
        Assert.Equal(new[] { "hair" }, Obj(Panel + "/Options").GetComponentsInChildren<DressOptionCard>().Select(c => c.CategoryKey).Distinct());

        Choose("hair", "long", "黑色");
        Assert.Same(Level2Scene.Selected, Style("hair", "long").transform.Find("SelectButton").GetComponent<Image>().sprite);
        // The preview layer takes the chosen style's sprite and is tinted with the chosen color.
        Assert.Equal("preview-long", Layer("hair").sprite.name);
        Assert.Equal(Color.black, Layer("hair").color);

        Click(Panel + "/Tab2");
        Choose("upper", "shirt", "蓝色");
        // VerifyButton stays disabled until every category has a pick, so hair and upper alone are
        // not enough.
        Assert.False(Obj(Panel + "/VerifyButton").GetComponent<Button>().interactable);
        Choose("lower", "short-skirt", "红色");
        Assert.True(Obj(Panel + "/VerifyButton").GetComponent<Button>().interactable);

        Click(Panel + "/VerifyButton");
        Assert.True(Obj(C + "/DressUp").GetComponent<DressUpController>().IsComplete);
        Assert.True(Active(Panel + "/FeedbackText"));
        Assert.Equal("恭喜成功核对！完美的搭配！", Text(Panel + "/FeedbackText"));
        // The summary must still be hidden at 2.4 s and showing by 2.6 s after a correct check.
        EngineHost.RunFor(2.4f);
        Assert.False(Active(C + "/SummaryPanel"));
        EngineHost.RunFor(0.2f);
        Assert.True(Active(C + "/SummaryPanel"));

        GoNext(C, 2, "Level3Scene");
    }

    [Fact]
    public void DialogueRunsLinesInOrderTranslatesAndCompletesOnce()
    {
        Open();
        var panel = Obj(C + "/DialoguePanel").GetComponent<DialoguePanel>();
        int completed = 0;
        panel.OnComplete += () => completed++;

        Click(C + "/DialoguePanel");
        // A click on the panel while choices are open does not skip them.
        Assert.Equal(2, Choices().Length);

        EngineHost.Click(Choices()[1]);
        Assert.True(Choices()[1].Find("ChooseIndicator").gameObject.activeSelf);
        // Choosing one option marks it and disables the other choices, so a second pick cannot be
        // made.
        Assert.False(Choices()[0].GetComponent<Button>().interactable);
        EngineHost.RunFor(0.6f);
        // The chosen reply stays on screen, and speak and translate act on it, until a click.
        Assert.Equal(("bú shì.", "不是。"), (Text(Line + "/DialogueTextArea/PinyinText"), Text(Line + "/DialogueTextArea/CharText")));
        Assert.True(Active(Line + "/DialogueTextArea"));
        // An earlier test's request may reach the shared server after this one, so only this
        // click's requests are searched.
        int requests = Server.State.TtsRequests.Count;
        Click(Line + "/SpeakButton");
        EngineHost.RunUntil(() => Server.State.TtsRequests.Skip(requests).Any(r => r.Text == "不是。"));
        Click(Line + "/TranslateButton");
        Assert.Equal("No.", Text(Line + "/DialogueTextArea/CharText"));
        Assert.False(Active(Line + "/DialogueTextArea/PinyinText"));
        Click(Line + "/TranslateButton");
        Assert.Equal("不是。", Text(Line + "/DialogueTextArea/CharText"));
        Assert.True(Active(Line + "/DialogueTextArea/PinyinText"));

        // Translation is left on here to show that moving to the next line turns it off, since
        // that line shows Chinese with pinyin again.
        Click(Line + "/TranslateButton");
        Click(C + "/DialoguePanel");
        Assert.Equal("请帮我换衣服吧。", Text(Line + "/DialogueTextArea/CharText"));
        Assert.True(Active(Line + "/DialogueTextArea/PinyinText"));
        Click(Line + "/TranslateButton");
        Assert.Equal("Please help me change clothes.", Text(Line + "/DialogueTextArea/CharText"));

        // From the normal speed each click goes to x2, then x.5, then back to x1.
        foreach (var label in new[] { "x2", "x.5", "x1" })
        {
            Click(Line + "/SpeedButton");
            Assert.Equal(label, Text(Line + "/SpeedButton/Label"));
        }

        Click(C + "/DialoguePanel");
        Assert.Equal(1, completed);
        // OnComplete fires once, and advancing past the end does not raise it again.
        panel.Advance();
        Assert.Equal(1, completed);
    }

    [Fact]
    public void WrongOutfitIsMarkedAndResetClearsEveryChoice()
    {
        Open();
        FinishDialogue();
        var grey = new Color(0.5f, 0.5f, 0.5f);
        Assert.Equal(grey, LabelColor);

        Choose("hair", "long", "黑色");
        Click(Panel + "/Tab2");
        // A red shirt goes against the clue's blue shirt, so only the upper pick should be marked
        // wrong.
        Choose("upper", "shirt", "红色");
        Choose("lower", "short-skirt", "红色");
        Assert.Equal(Color.white, LabelColor);

        var card = Obj(Panel + "/PreviewCard").transform;
        Vector3 rest = card.localPosition;
        Click(Panel + "/VerifyButton");
        Assert.Equal("衣物搭配不对哦，按照提示再想想！", Text(Panel + "/FeedbackText"));
        Assert.True(Active(Panel + "/FeedbackText"));
        EngineHost.RunFrames(3);
        // A wrong check shakes the preview card, which returns to rest within 0.5 s.
        Assert.NotEqual(rest, card.localPosition);
        EngineHost.RunFor(0.5f);
        Assert.Equal(rest, card.localPosition);
        Assert.False(Obj(C + "/DressUp").GetComponent<DressUpController>().IsComplete);
        Sprite Mark(string cat, string key) => Style(cat, key).transform.Find("SelectButton").GetComponent<Image>().sprite;
        Assert.Same(Level2Scene.Wrong, Mark("upper", "shirt"));
        Assert.Same(Level2Scene.Right, Mark("lower", "short-skirt"));
        Click(Panel + "/Tab1");
        // Hair sits on the first tab, so Tab1 is clicked before its mark is read.
        Assert.Same(Level2Scene.Right, Mark("hair", "long"));

        Click(Panel + "/ResetButton");
        Assert.False(Active(Panel + "/FeedbackText"));
        Assert.Equal(grey, LabelColor);
        Assert.False(Obj(Panel + "/VerifyButton").GetComponent<Button>().interactable);
        // Reset clears the feedback, the label color, the button state, every preview layer and
        // every mark.
        Assert.All(new[] { "hair", "upper", "lower" }, c => Assert.Null(Layer(c).sprite));
        Assert.Same(Level2Scene.Normal, Mark("hair", "long"));

        Click(C + "/BackButton");
        EngineHost.RunUntil(() => EngineHost.ActiveScene == GameScenes.LevelSelection);
    }

    [Fact]
    public void ClueSpeaksItsDetailsAndListsThem()
    {
        UseServices();
        Open();
        FinishDialogue();
        const string Clue = Panel + "/Clue";
        Choose("hair", "short-curly", "蓝色");
        // Each pick speaks the style name and the color name as separate requests.
        EngineHost.RunUntil(() => Server.State.TtsRequests.Any(r => r.Text == "短卷发") && Server.State.TtsRequests.Any(r => r.Text == "蓝色"));
        Assert.Equal(Color.blue, Layer("hair").color);

        Click(Clue + "/ClueSpeedButton");
        Assert.Equal("x2", Text(Clue + "/ClueSpeedButton/Label"));
        Click(Clue + "/ClueSpeakButton");
        EngineHost.RunUntil(() => Server.State.TtsRequests.Any(r => r.Text == "长长的黑头发，蓝色的衬衫，红色的短裙。"));
        var request = Server.State.TtsRequests.Last(r => r.Text == "长长的黑头发，蓝色的衬衫，红色的短裙。");
        // At x2 the clue is requested with the clue speaker and a speech rate of 100.
        Assert.Equal(("zh_female_clue", 100), (request.Speaker, request.SpeechRate));
        GameManager.Instance.Tts.SetSpeed(1f);

        Click(Clue + "/ViewDetailButton");
        Assert.False(Active(Clue + "/ViewDetailButton"));
        // Only active rows count; the clue is split into two rows after its first comma.
        var details = Obj(Clue + "/DetailInfoPanel/DetailInfoContainer").transform.Cast<Transform>().Where(t => t.gameObject.activeSelf).ToArray();
        Assert.Equal(new[] { "长长的黑头发，", "蓝色的衬衫，红色的短裙。" },
            details.Select(d => d.Find("DetailInfoCText").GetComponent<TMPro.TMP_Text>().text));

        Click(Clue + "/CollapseButton");
        Assert.True(Active(Clue + "/ViewDetailButton"));
        Assert.False(Active(Clue + "/DetailInfoPanel/DetailInfoContainer"));
    }
}
