/*
 * Reads typed arguments out of a tool-call JSON object and tolerates the loose shapes a model
 * sends, such as numbers written as strings, arithmetic expressions and arrays encoded as strings.
 * The optional readers return null for a missing or JSON-null property and throw
 * AgentToolException when the value is present but cannot be converted. The required readers wrap
 * them and turn null into a "required" error. ToJson and the shared Json options serialize
 * results.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ValdeVo.Agent.Tools
{
    public static class ToolArgs
    {
        public static readonly JsonSerializerOptions Json = new()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        public static string ToJson(object value)
        {
            return JsonSerializer.Serialize(value, Json);
        }

        // --- typed readers ---

        public static int Int(JsonElement args, string name)
        {
            // A missing or null value ends here with the "required" error; a malformed value has
            // already thrown inside OptionalInt with the type error.
            var v = OptionalInt(args, name);
            if (v is null)
            {
                throw new AgentToolException($"인자 '{name}'(정수)가 필요합니다.");
            }

            return v.Value;
        }

        public static int? OptionalInt(JsonElement args, string name)
        {
            if (!args.TryGetProperty(name, out var p) || p.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            // TryGetInt32 fails for fractions or out-of-range numbers such as 3.5 or 3e10, which
            // fall through to the final throw.
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n))
            {
                return n;
            }

            if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out var s))
            {
                return s;
            }

            throw new AgentToolException($"인자 '{name}'는 정수여야 합니다.");
        }

        // 슬라이드 참조(ref/target_ref 등)가 모델 오타로 정수가 아닌 값(예: "s91abc")이
        // 오면 OptionalInt는 던진다. 슬라이드 식별 단계에서는 예외를 던지는 대신 null을
        // 돌려주어 '형식 오류'와 '번호가 범위를 벗어남'을 같은 오류 문구로 수렴시킨다
        // → 모델은 어떤 형식 실수에도 같은 복구 경로(list_slides로 재확인)를 탄다.
        public static int? OptionalIntOrNull(JsonElement args, string name)
        {
            try
            {
                // Any conversion failure that OptionalInt would throw is turned into null, the
                // same result as an absent argument.
                return OptionalInt(args, name);
            }
            catch (AgentToolException)
            {
                return null;
            }
        }

        // 기하 인자(x/y/width/height)는 모델이 간혹 "20+4", "10.5*2"처럼 산술식 문자열로
        // 보낸다. 문자열이면 수치를 먼저 시도하고, 실패하면 산술식 평가기(Arithmetic)로
        // 계산한다. 처리되지 않는 문자열("넓게", "auto")은 AgentToolException으로 알린다.
        public static float? OptionalFloat(JsonElement args, string name)
        {
            if (!args.TryGetProperty(name, out var p) || p.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            if (p.ValueKind == JsonValueKind.Number)
            {
                return p.GetSingle();
            }

            if (p.ValueKind == JsonValueKind.String)
            {
                var raw = p.GetString() ?? "";
                // The invariant culture makes "10.5" parse with a dot on any machine locale;
                // "20+4" fails here and goes to Arithmetic.
                if (float.TryParse(raw, CultureInfo.InvariantCulture, out var direct))
                {
                    return direct;
                }

                if (Arithmetic.TryEvaluate(raw, out var computed))
                {
                    return computed;
                }
            }

            // Reached for bool, object or array values, and for strings that neither the number
            // parse nor Arithmetic accepts.
            throw new AgentToolException($"인자 '{name}'는 숫자여야 합니다.");
        }

        public static bool? OptionalBool(JsonElement args, string name)
        {
            if (!args.TryGetProperty(name, out var p) || p.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            if (p.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (p.ValueKind == JsonValueKind.False)
            {
                return false;
            }

            // Accepts "true" or "False" in any letter case, but not "1" or "yes".
            if (p.ValueKind == JsonValueKind.String && bool.TryParse(p.GetString(), out var b))
            {
                return b;
            }

            throw new AgentToolException($"인자 '{name}'는 true/false여야 합니다.");
        }

        public static string String(JsonElement args, string name)
        {
            // An empty string counts as present and is returned as-is.
            return OptionalString(args, name) ?? throw new AgentToolException($"인자 '{name}'(문자열)가 필요합니다.");
        }

        public static string? OptionalString(JsonElement args, string name)
        {
            if (!args.TryGetProperty(name, out var p) || p.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            // Non-string values come back as raw JSON text, so 5 becomes "5" and {"a":1} becomes
            // its literal text instead of an error.
            return p.ValueKind == JsonValueKind.String ? p.GetString() : p.GetRawText();
        }

        public static IReadOnlyList<JsonElement> ObjectArray(JsonElement args, string name)
        {
            // A JSON null property passes this check and is rejected below by the array check.
            if (!args.TryGetProperty(name, out var p))
            {
                throw new AgentToolException($"인자 '{name}'(객체 배열)가 필요합니다.");
            }

            // 중첩 배열은 JSON 배열이 아니라 '문자열'로 오는 경향이 있다.
            // 문자열이면 JSON으로 파싱해 복구한다.
            if (p.ValueKind == JsonValueKind.String)
            {
                try
                {
                    using var document = JsonDocument.Parse(p.GetString()!);
                    // The clone is needed because the document is disposed at the end of the using
                    // block, and an uncloned element would refer to freed memory.
                    p = document.RootElement.Clone();
                }
                catch (JsonException)
                {
                    throw new AgentToolException($"인자 '{name}'는 객체 배열이어야 합니다.");
                }
            }

            if (p.ValueKind != JsonValueKind.Array)
            {
                throw new AgentToolException($"인자 '{name}'는 객체 배열이어야 합니다.");
            }

            // 객체가 아닌 항목(문자열 등)은 골라내고 객체만 남긴다.
            // 객체가 하나도 없으면 오류로 알린다.
            var objects = p.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList();
            // For example, ["a", {"x":1}] keeps one element, while ["a","b"] and [] both throw.
            if (objects.Count == 0)
            {
                throw new AgentToolException($"인자 '{name}'가 비었습니다.");
            }

            return objects;
        }

        public static IReadOnlyList<string> StringArray(JsonElement args, string name)
        {
            // Unlike ObjectArray, a string-encoded array is not recovered here and gets the
            // "required" error.
            if (!args.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Array)
            {
                throw new AgentToolException($"인자 '{name}'(문자열 배열)가 필요합니다.");
            }

            // Non-string items become raw JSON text, so [1,"a",null] yields "1", "a" and "null".
            return p.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.GetRawText())
                .ToList();
        }
    }
}
