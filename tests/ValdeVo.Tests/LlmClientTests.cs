/*
 * Checks how PeldatiaLlmOptions gathers endpoint and model settings from process environment
 * variables and a .env file, and how PeldatiaLlmClient turns an LlmRequest into chat-completions
 * traffic against a local LlmServer. The first test clears the six variables and reads options
 * from a folder two levels below the .env file. It restores the saved values in finally, so other
 * tests see the process environment unchanged. The second test walks one client through a tool
 * call, the tool reply, an image message and a rejected request.
 */
using LlmStandIn;
using ValdeVo.Llm;
using Xunit;

namespace ValdeVo.Tests;

public class LlmClientTests
{
    [Fact]
    public async Task Options_come_from_environment_then_dotenv_and_no_base_url_gives_configuration_error()
    {
        // These six variables are the only settings the asserts depend on; any value already set
        // on the machine would leak into them, hence the clearing loop below.
        var names = new[] { "PELDATIA_BASE_URL", "PELDATIA_API_KEY", "PELDATIA_MODEL", "PELDATIA_AGENT_MODEL", "PELDATIA_VISION_MODEL", "PELDATIA_WRITER_MODEL" };
        var saved = names.ToDictionary(n => n, Environment.GetEnvironmentVariable);
        try
        {
            foreach (var n in names) Environment.SetEnvironmentVariable(n, null);
            var root = TestDeck.TempFolder();
            var below = Directory.CreateDirectory(Path.Combine(root, "bin", "app")).FullName;

            // With nothing set and no .env above bin/app, FromEnvironment throws.
            // UnavailableLlmClient carries that message and fails a completion with the
            // configuration_error code instead of sending anything.
            var missing = Assert.Throws<InvalidOperationException>(() => PeldatiaLlmOptions.FromEnvironment(below));
            var error = await Assert.ThrowsAsync<LlmException>(() => new UnavailableLlmClient(missing.Message).CompleteAsync(new([LlmMessage.User("x")])));
            Assert.Equal("configuration_error", error.ErrorCode);

            // The .env file sits in root while the search starts in root/bin/app, so it is found
            // only by looking upward through parent folders. The trailing slash of the base URL is
            // trimmed, AgentModel falls back to Model, and WriterModel stays null when unset.
            File.WriteAllText(Path.Combine(root, ".env"), "PELDATIA_BASE_URL=http://127.0.0.1:9/v1/\nPELDATIA_MODEL=base-m\nPELDATIA_VISION_MODEL=eye-m\n");
            var fromFile = PeldatiaLlmOptions.FromEnvironment(below);
            Assert.Equal(("http://127.0.0.1:9/v1", "base-m", "base-m", "eye-m", null), (fromFile.BaseUrl, fromFile.Model, fromFile.AgentModel, fromFile.VisionModel, fromFile.WriterModel));

            // A process variable wins over the same key in .env: Model becomes env-m, AgentModel
            // follows the new Model, and WriterModel comes from the environment.
            Environment.SetEnvironmentVariable("PELDATIA_MODEL", "env-m");
            Environment.SetEnvironmentVariable("PELDATIA_WRITER_MODEL", "pen-m");
            var fromEnv = PeldatiaLlmOptions.FromEnvironment(below);
            Assert.Equal(("env-m", "env-m", "pen-m"), (fromEnv.Model, fromEnv.AgentModel, fromEnv.WriterModel));
        }
        finally
        {
            // The saved values include null for variables that were unset, so this puts the
            // environment back exactly, even when an assert above fails.
            foreach (var (n, v) in saved) Environment.SetEnvironmentVariable(n, v);
        }
    }

    [Fact]
    public async Task Client_speaks_chat_completions_with_tools_images_and_errors()
    {
        using var server = new LlmServer();
        using var client = new PeldatiaLlmClient(new PeldatiaLlmOptions(server.BaseUrl, "key", "m", "m", "m", null));
        var tools = new[] { new LlmToolDefinition("lint_slide", "검사", """{"type":"object","properties":{}}""") };

        // The asserts expect the server to answer a last user line made of a tool name and JSON
        // with that tool call: one lint_slide call carrying {"slide": 2}, nonzero prompt usage,
        // and tool_choice passed through unchanged.
        var call = await client.CompleteAsync(new LlmRequest([LlmMessage.System("s"), LlmMessage.User("고쳐 줘\nlint_slide {\"slide\": 2}")]) { Tools = tools, ToolChoice = "auto" });
        var toolCall = Assert.Single(call.ToolCalls);
        Assert.Equal(("lint_slide", "{\"slide\": 2}"), (toolCall.Name, toolCall.ArgumentsJson));
        Assert.True(call.Usage.PromptTokens > 0);
        Assert.Equal("auto", (string?)server.Requests[^1]["tool_choice"]);

        // The tool reply goes back after the assistant turn that made the call, and its
        // tool_call_id must equal the call's Id. The answer the test expects is the reply's first
        // line.
        var afterTool = await client.CompleteAsync(new LlmRequest([LlmMessage.User("lint_slide {}"),
            LlmMessage.Assistant(null, call.ToolCalls), LlmMessage.Tool(toolCall.Id, "위반 없음\n자세히")]) { Tools = tools });
        Assert.Equal("위반 없음", afterTool.Content);
        Assert.Equal(toolCall.Id, (string?)server.Requests[^1]["messages"]![2]!["tool_call_id"]);

        // 그림은 글 뒤에 image_url 조각으로 간다.
        var dataUrl = "data:image/png;base64," + Convert.ToBase64String(TestDeck.Png(12, 7));
        await client.CompleteAsync(new([LlmMessage.User("무엇이 보이나") with { ImageDataUrls = [dataUrl] }], "vision", 100));
        var parts = server.Requests[^1]["messages"]![0]!["content"]!.AsArray();
        Assert.Equal(("text", "무엇이 보이나"), ((string?)parts[0]!["type"], (string?)parts[0]!["text"]));
        Assert.Equal(("image_url", dataUrl), ((string?)parts[1]!["type"], (string?)parts[1]!["image_url"]!["url"]));
        Assert.Equal("vision", (string?)server.Requests[^1]["model"]);

        // Broken JSON after the tool name makes the server reject the request, which surfaces as
        // an LlmException with status 400 and code bad_request, not as an answer.
        var bad = await Assert.ThrowsAsync<LlmException>(() => client.CompleteAsync(new([LlmMessage.User("lint_slide {not json")]) { Tools = tools }));
        Assert.Equal((400, "bad_request"), (bad.StatusCode, bad.ErrorCode));
        await client.TestConnectionAsync();
    }
}
