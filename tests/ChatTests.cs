/*
 * Drives the chat scene end to end through its UI: each test types into named input fields under
 * ChatCanvas, clicks buttons by path and reads back the status, history and log texts. Open has to
 * run first, because it sets up services with or without API keys and then registers and opens the
 * scene. The engine is advanced with EngineHost.RunUntil, RunFrames and Wait, so async replies can
 * finish between assertions. One test points the client at a local listener that never answers, to
 * reach the busy state and the cancel path. The last test calls the DeepSeek manager directly.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TMPro;
using UnityEngine;
using Xunit;

public class ChatTests : GameTest
{
    private const string C = "ChatCanvas";

    /// <summary>
    /// keys: false leaves the client without an API key, and the later tests rely on that to reach
    /// the key-missing error without a reply.
    /// </summary>
    private void Open(bool keys = true)
    {
        UseServices(keys);
        ReviewScenes.Register();
        OpenScene(ReviewScenes.Chat);
    }

    private static TMP_InputField Input(string name) => Obj(C + "/" + name).GetComponent<TMP_InputField>();

    /// <summary>
    /// Fills the user box and clicks Send in one step, so each call is one complete submit.
    /// </summary>
    private static void Send(string message)
    {
        Input("UserInput").text = message;
        Click(C + "/SendButton");
    }

    [Fact]
    public void MessageGetsAReplyInTheHistoryAndTheLog()
    {
        Open();
        Assert.Equal("就绪", Text(C + "/StatusText"));
        // The spaces around the text are there to check that the history shows it trimmed.
        Send("  你好  ");
        EngineHost.RunUntil(() => Text(C + "/StatusText") == "完成");

        var history = SceneKit.Plain(Text(C + "/HistoryText")).Split('\n');
        Assert.Equal(new[] { "[You]", "你好", "", "[DeepSeek]", "你说的是：“你好”。我明白了！" }, history.Take(5));
        Assert.Contains("完成, tokens: prompt=2, completion=15", Text(C + "/LogText"));
        Assert.True(Obj(C + "/SendButton").GetComponent<UnityEngine.UI.Button>().interactable);
    }

    [Fact]
    public void EmptyMessagesPresetsAndErrors()
    {
        Open(keys: false);
        Send("   ");
        Assert.EndsWith("请输入要发送的消息\n", Text(C + "/LogText"));
        Assert.Equal("", Text(C + "/HistoryText"));

        Input("UserInput").text = "draft";
        Click(C + "/PresetEvalButton");
        Assert.StartsWith("你是一个专业的对外汉语（CFL）口语老师", Input("SystemPromptInput").text);
        Assert.Equal("", Input("UserInput").text);
        Click(C + "/PresetChatButton");
        Assert.Equal("你是一个友好的中文学习助手，请用简单易懂的中文回答问题。", Input("SystemPromptInput").text);

        Send("你好");
        Assert.Equal("错误", Text(C + "/StatusText"));
        Assert.Contains("[Error]", Text(C + "/HistoryText"));
    }

    [Fact]
    public void BusyWhileTheReplyIsOnItsWayAndCancelEndsItAsAnError()
    {
        Open();
        // Port 0 lets the OS pick a free port; the URL below points the private _apiUrl at this
        // listener, which accepts the connection but never replies, so the request stays pending.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        GameManager.Instance.DeepSeek.Set("_apiUrl", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/v1/chat/completions");
        Send("你好");
        using (listener.AcceptTcpClient())
        {
            EngineHost.RunFrames(3);
            Assert.Equal("请求中...", Text(C + "/StatusText"));
            Assert.False(Obj(C + "/SendButton").GetComponent<UnityEngine.UI.Button>().interactable);
            Click(C + "/CancelButton");
            Assert.Contains("已取消", Text(C + "/LogText"));
            // The connection stays open: the cancel alone ends the request.
            EngineHost.RunUntil(() => Text(C + "/StatusText") == "错误", 5f);
        }
        listener.Stop();
        Assert.DoesNotContain("[DeepSeek]", Text(C + "/HistoryText"));
        Assert.True(Obj(C + "/SendButton").GetComponent<UnityEngine.UI.Button>().interactable);
    }

    [Fact]
    public void HistoryAndLogKeepOnlyTheirLastLines()
    {
        Open(keys: false);
        // Forty sends with no key each add an error to the history and the log, so both go past
        // their kept length and the oldest lines, among them the first message, drop out.
        for (int i = 1; i <= 40; i++) Send("第" + i + "条");
        var history = Text(C + "/HistoryText");
        var log = Text(C + "/LogText").Split('\n');
        Assert.InRange(history.Split('\n').Length, 100, 200);
        Assert.DoesNotContain("第1条", history);
        Assert.Contains("第40条", history);
        Assert.InRange(log.Length, 30, 50);
        Assert.Contains(log, l => l.EndsWith("错误: DeepSeek API Key 未配置：请在 Inspector 中设置 _apiKey"));
    }

    [Fact]
    public void ManagerAnswersMultiTurnAndSimpleCalls()
    {
        Open();
        var chat = GameManager.Instance.DeepSeek;
        var reply = EngineHost.Wait(() => chat.ChatWithMessagesAsync(new[]
        {
            new DeepSeekMessage("system", "你是老师。"),
            new DeepSeekMessage("user", "你好"),
            new DeepSeekMessage("assistant", "你好！"),
            new DeepSeekMessage("user", "我叫小明"),
        }));
        Assert.Equal("你说的是：“我叫小明”。我明白了！", reply.choices[0].message.content);
        // The reply's total_tokens has to be the sum of the prompt and completion counts.
        Assert.Equal(reply.usage.prompt_tokens + reply.usage.completion_tokens, reply.usage.total_tokens);

        string json = EngineHost.Wait(() => chat.ChatSimpleAsync("### 标准答案 ###\n我是学生。\n\n### 用户实际输入 ###\n\"我是学生\"",
            "返回 passed、feedback、confidence 的 JSON"));
        // ChatSimpleAsync returns raw JSON text, which is parsed here into the evaluation result.
        var result = JsonUtility.FromJson<DeepSeekEvalResult>(json);
        Assert.True(result.passed);
        Assert.Equal(95, result.confidence);
    }
}
