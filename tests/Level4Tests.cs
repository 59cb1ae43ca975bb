/*
 * Exercises the level 4 scene end to end: the fork road with its map buttons, the square with its
 * NPCs, the dialogue, the summary and the way out. Open registers the scene, builds the game
 * manager, sets the bilingual flag and then loads, in that order, so the flag is already in place
 * when the scene is built. Talk clicks an NPC's bubble and asserts that the dialogue panel opened,
 * so the steps after it can assume an open dialogue.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class Level4Tests : GameTest
{
    private const string C = "Level4Canvas";

    private void Open(bool bilingual = false)
    {
        // Registration has to come before LoadScene, because the scene is loaded by the name it is
        // registered under.
        Level4Scene.Register();
        EngineHost.Build(() => GameScenes.BuildGameManager());
        // GameManager.Instance is read right after Build, so the manager must exist before the
        // flag is set. One frame is then run after loading, before any assertion.
        GameManager.Instance.Progress.IsBilingual = bilingual;
        EngineHost.LoadScene(Level4Scene.Name);
        EngineHost.RunFrame();
    }

    private static void Talk(string npc)
    {
        Click(C + "/SquareView/Npcs/" + npc + "/BubbleClick");
        Assert.True(Active(C + "/DialoguePanel"));
    }

    [Fact]
    public void PlayThroughToTheResultScene()
    {
        Open();
        // At load only the fork road is shown. The square stays hidden until its map button is
        // clicked.
        Assert.True(Active(C + "/ForkRoadView"));
        Assert.False(Active(C + "/SquareView"));
        Assert.Equal("第四关：找到林阿姨", Text(C + "/Banner/BannerText"));
        const string Hospital = C + "/ForkRoadView/MapSelections/HospitalButton";
        // A tuple compares four values in one assertion: the pinyin, the characters, the English
        // and the icon sprite's name.
        Assert.Equal(("yī yuàn", "医院", "Hospital", "hospital"),
            (Text(Hospital + "/Pinyin"), Text(Hospital + "/Char"), Text(Hospital + "/Eng"), Obj(Hospital + "/Icon").GetComponent<Image>().sprite.name));
        Assert.Equal("Square", Text(C + "/ForkRoadView/MapSelections/SquareButton/Eng"));

        Click(C + "/ForkRoadView/MapSelections/SquareButton");
        Assert.True(Active(C + "/SquareView"));
        Assert.False(Active(C + "/Banner"));
        Assert.Equal("找到林阿姨", Text(C + "/Title"));
        // With the bilingual flag off, the English title stays empty.
        // BilingualFlagShowsTheEnglishTexts checks the opposite case.
        Assert.Equal("", Text(C + "/BilingualTitle"));
        // Assert.Same checks reference identity, so the NPC image must hold exactly the
        // Level4Scene.AuntLin sprite object.
        Assert.Same(Level4Scene.AuntLin, Obj(C + "/SquareView/Npcs/aunt_lin").GetComponent<Image>().sprite);
        Assert.True(Active(C + "/SquareView/Npcs/aunt_lin/BubbleClick"));

        Talk("aunt_lin");
        ChooseFirst(C);
        Assert.Equal("是的，林阿姨！", Text(C + "/DialoguePanel/LineView/DialogueTextArea/CharText"));
        // Each click on the panel moves on by one line. The click after the last line closes the
        // panel and opens the summary.
        Click(C + "/DialoguePanel");
        Assert.Equal("谢谢你！", Text(C + "/DialoguePanel/LineView/DialogueTextArea/CharText"));
        Click(C + "/DialoguePanel");
        Assert.False(Active(C + "/DialoguePanel"));
        Assert.True(Active(C + "/SummaryPanel"));

        GoNext(C, 4, "ResultScene");
    }

    [Fact]
    public void WrongNpcClosesTheDialogueAndTheSquareStays()
    {
        Open();
        Click(C + "/ForkRoadView/MapSelections/SquareButton");
        // A wrong NPC has a single line. Closing it leaves the square open and the summary closed.
        Talk("stranger");
        Assert.Equal("我不是林阿姨。", Text(C + "/DialoguePanel/LineView/DialogueTextArea/CharText"));
        Click(C + "/DialoguePanel");
        Assert.False(Active(C + "/DialoguePanel"));
        Assert.False(Active(C + "/SummaryPanel"));
        Assert.True(Active(C + "/SquareView"));

        // Backing out of an open dialogue leaves no handler behind: Aunt Lin's lines all show.
        Talk("stranger");
        // Back is pressed while the stranger's dialogue is still open, and it must close that
        // dialogue as well as the square.
        Click(C + "/SquareView/SquareBackButton");
        Assert.True(Active(C + "/ForkRoadView"));
        Assert.False(Active(C + "/SquareView"));
        Assert.False(Active(C + "/DialoguePanel"));
        Click(C + "/ForkRoadView/MapSelections/SquareButton");
        Talk("aunt_lin");
        ChooseFirst(C);
        Click(C + "/DialoguePanel");
        // Exactly one click separates the reply from this line, so the text seen here shows
        // whether a click advanced the dialogue twice.
        Assert.Equal("谢谢你！", Text(C + "/DialoguePanel/LineView/DialogueTextArea/CharText"));
        Click(C + "/DialoguePanel");
        Assert.True(Active(C + "/SummaryPanel"));

        Click(C + "/HomeButton");
        // The scene change is waited for, not assumed after a single frame.
        EngineHost.RunUntil(() => EngineHost.ActiveScene == GameScenes.LevelSelection);
    }

    [Fact]
    public void HospitalWarnsForTwoAndAHalfSeconds()
    {
        Open();
        Click(C + "/ForkRoadView/MapSelections/HospitalButton");
        Assert.True(Active(C + "/ForkRoadView/ForkRoadWarning"));
        Assert.Equal("林阿姨不在医院，去广场看看吧！", Text(C + "/ForkRoadView/ForkRoadWarning/WarningText"));
        Assert.Equal("Lín āyí bú zài yīyuàn, qù guǎngchǎng kànkan ba!", Text(C + "/ForkRoadView/ForkRoadWarning/WarningPinyin"));
        // Checking at 2.4 s and again at 2.6 s brackets the 2.5 s timeout to within 0.1 s on
        // either side.
        EngineHost.RunFor(2.4f);
        Assert.True(Active(C + "/ForkRoadView/ForkRoadWarning"));
        EngineHost.RunFor(0.2f);
        Assert.False(Active(C + "/ForkRoadView/ForkRoadWarning"));
    }

    [Fact]
    public void BilingualFlagShowsTheEnglishTexts()
    {
        Open(bilingual: true);
        Assert.Equal("Level4: Find Aunt Lin", Text(C + "/Banner/BannerText"));
        Click(C + "/ForkRoadView/MapSelections/SquareButton");
        Assert.Equal("Find Aunt Lin", Text(C + "/BilingualTitle"));
    }
}
