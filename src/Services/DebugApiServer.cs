using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using ValdeVo.Models;
using ValdeVo.ViewModels;

namespace ValdeVo.Services;

/// <summary>
/// UI 테스트 자동화용 로컬 HTTP API 서버.
/// MelnotorPPT가 실행 중일 때 <c>http://localhost:38700/</c> 으로 트리 조회 및 제어가 가능하다.
/// </summary>
public class DebugApiServer
{
    /// <summary>
    /// Shared by every response: members of the anonymous result objects are already camelCase, and
    /// property names coming from other result types are converted to camelCase as well.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Source of the slide list, the root nodes, the selected presentation and the refresh command.
    /// Members that change it are reached through the UI helper.
    /// </summary>
    private readonly ValdeVoViewModel _vm;
    /// <summary>
    /// Every UI call goes through this dispatcher, so tree and selection access happens on the
    /// thread that owns the view model.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly SpdxService _spdx;
    /// <summary>
    /// Null until Start runs. ListenLoop dereferences it with `!`, which is sound only because the
    /// loop is launched after the listener has been assigned and started.
    /// </summary>
    private HttpListener? _listener;
    /// <summary>
    /// Never replaced. Once Stop has cancelled it, the loop condition stays false from then on.
    /// </summary>
    private CancellationTokenSource _cts = new();

    /// <summary>마지막 SPDX 추출 결과 캐시 (patch 적용 시 재추출 불필요).</summary>
    private List<SpdxEntry>? _lastSpdxEntries;
    /// <summary>
    /// These two fields record which slide and which file the cached entries came from. Apply
    /// compares both with the request and the current presentation before reusing the entries.
    /// </summary>
    private int _lastSpdxSlide;
    private string? _lastSpdxPath;

    public DebugApiServer(ValdeVoViewModel vm, System.Windows.Threading.Dispatcher dispatcher)
    {
        _vm = vm;
        _dispatcher = dispatcher;
        _spdx = new SpdxService(vm, new PptComService());
    }

    /// <summary>localhost:38700 에서 HTTP 리스너를 시작한다.</summary>
    public void Start()
    {
        // Any failure while creating or starting the listener is swallowed, so Start returns
        // normally either way. Stop still works because it null-checks the listener.
        try
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://localhost:38700/");
            _listener.Start();
            // The loop runs on the thread pool and its task is discarded, so Start does not wait
            // for any request.
            _ = Task.Run(ListenLoop);
        }
        catch (Exception)
        {
            // DebugApiServer 포트 바인딩 실패는 앱 핵심 기능에 영향 없음 — 무시
        }
    }

    /// <summary>
    /// Cancelling alone cannot wake the pending GetContextAsync, which takes no token. Stopping the
    /// listener makes that call throw, and the loop's catch clauses turn the throw into a break.
    /// </summary>
    public void Stop()
    {
        // The flag is set first, so a request that completes during shutdown does not lead to
        // another accept.
        _cts.Cancel();
        _listener?.Stop();
    }

    /// <summary>
    /// Accepts requests until cancellation, or until the listener throws HttpListenerException or
    /// ObjectDisposedException after Stop. Other exceptions are not caught here.
    /// </summary>
    private async Task ListenLoop()
    {
        // Checked only between accepts. Cancellation takes effect once the current GetContextAsync
        // returns or throws.
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // Ties the loop to the listener's lifetime: after Stop this call throws instead of
                // returning a context.
                var ctx = await _listener!.GetContextAsync();
                _ = HandleRequest(ctx);
            }
            catch (HttpListenerException) { break; }
            catch (ObjectDisposedException) { break; }
        }
    }

    /// <summary>
    /// Checks the origin, dispatches, then writes exactly one JSON response. Status is 403 for a
    /// foreign origin, 500 when a handler throws and 200 otherwise.
    /// </summary>
    private async Task HandleRequest(HttpListenerContext ctx)
    {
        // AbsolutePath excludes the query string, so a request to /api/tree?slide=2 still matches
        // "/api/tree", and handlers read the query separately.
        var path = ctx.Request.Url?.AbsolutePath ?? "";
        var method = ctx.Request.HttpMethod;

        // 브라우저 페이지(다른 출처)가 보낸 요청은 받지 않는다: 이 API는 이 PC의 자동화 도구가 부른다.
        if (LocalOrigin.IsForeign(ctx.Request))
        {
            // Rejected before any routing, with the Origin header value echoed in the error text.
            await WriteJson(ctx.Response, new { error = "forbidden origin: " + ctx.Request.Headers["Origin"] }, 403);
            return;
        }

        try
        {
            // Arms are tried in order, and the pattern arms for /api/node/ and
            // /api/slide/…/summary come after the exact paths. A GET of /api/slide/3/summary
            // reaches the summary arm, while a POST to /api/node/x falls through to the default
            // arm.
            object result = (method, path) switch
            {
                ("GET",  "/api/status")       => await UI(() => GetStatus()),
                ("GET",  "/api/slides")       => await UI(() => GetSlides()),
                ("GET",  "/api/tree")         => await UI(() => GetTree(ctx.Request.QueryString["slide"])),
                ("POST", "/api/select-slide") => await HandleSelectSlide(ctx),
                ("POST", "/api/move")         => await HandleMove(ctx),
                ("POST", "/api/set-role")     => await HandleSetRole(ctx),
                ("POST", "/api/save")         => await UI(() => { _vm.SaveTreeStructure(); return new { ok = true }; }),
                ("POST", "/api/refresh")      => await UI(() => { _vm.RefreshCommand.Execute(null); return new { ok = true }; }),
                // SPDX 엔드포인트
                ("GET",  "/api/spdx")         => await HandleSpdxExtract(ctx),
                ("POST", "/api/spdx/apply")   => await HandleSpdxApply(ctx),
                ("POST", "/api/spdx/undo")    => await HandleSpdxUndo(ctx),
                ("POST", "/api/spdx/apply-multi") => await HandleSpdxApplyMulti(ctx),
                ("GET",  "/api/images")       => await HandleImageList(ctx),
                ("POST", "/api/images/replace") => await HandleImageReplace(ctx),
                ("POST", "/api/set-shape-text") => await HandleSetShapeText(ctx),
                // 편집권 — 도형 목록/포맷/줄바꿈
                ("GET",  "/api/shapes")       => await HandleListShapes(ctx),
                ("GET",  "/api/line-breaks")  => await HandleLineBreaks(ctx),
                ("POST", "/api/shapes/rename")   => await HandleShapeEdit(ctx, ShapeRename),
                ("POST", "/api/shapes/geometry") => await HandleShapeEdit(ctx, ShapeGeometryEdit),
                ("POST", "/api/shapes/delete")   => await HandleShapeEdit(ctx, ShapeDelete),
                ("POST", "/api/shapes/add-text") => await HandleShapeEdit(ctx, ShapeAddText),
                ("POST", "/api/shapes/text-color")  => await HandleShapeEdit(ctx, ShapeTextColor),
                ("POST", "/api/shapes/text-format") => await HandleShapeEdit(ctx, ShapeTextFormat),
                ("GET",  var p) when p.StartsWith("/api/node/")    => await HandleNodeDetail(ctx, p),
                ("GET",  var p) when p.StartsWith("/api/slide/") && p.EndsWith("/summary") => await HandleSlideSummary(ctx, p),
                _ => new { error = "unknown: " + method + " " + path }
            };
            // Handler-level error objects such as "missing 'slide'" and the default "unknown"
            // object are sent with status 200. Only thrown exceptions produce 500.
            await WriteJson(ctx.Response, result);
        }
        catch (Exception ex)
        {
            // Covers JSON parse failures in ReadBody, GetInt32 on a non-number, the
            // ArgumentException from RequiredString and COM failures. Only the message is sent.
            await WriteJson(ctx.Response, new { error = ex.Message }, 500);
        }
    }

    // ── 핸들러 ────────────────────────────────────────────────────────────────

    private object GetStatus() => new
    {
        filePath = _vm.SelectedPresentation?.Name,
        slideCount = _vm.SlideItems.Count(s => !s.IsAll),
        nodeCount = FlatCount(_vm.RootNodes),
    };

    /// <summary>
    /// Skips the IsAll entry, so the list holds real slides only, matching slideCount in the status
    /// response.
    /// </summary>
    private object GetSlides() => _vm.SlideItems
        .Where(s => !s.IsAll)
        .Select(s => new { slideIndex = s.SlideIndex, title = s.Title, shapeCount = s.ShapeCount })
        .ToList();

    /// <summary>
    /// The slide filter applies only to root nodes, and a matching root brings its whole subtree
    /// through MapNode. A missing or non-numeric slide value returns every root.
    /// </summary>
    private object GetTree(string? slideFilter)
    {
        // AsEnumerable keeps the optional Where lazy. The tree is enumerated only by ToList, which
        // still runs inside the UI call.
        var nodes = _vm.RootNodes.AsEnumerable();
        if (int.TryParse(slideFilter, out int sf))
            nodes = nodes.Where(n => n.Shape.SlideIndex == sf);
        return new { rootNodes = nodes.Select(MapNode).ToList() };
    }

    /// <summary>
    /// The body is parsed off the UI thread; only the lookup and the selection change run on it. A
    /// non-numeric "slide" value throws in GetInt32 and becomes a 500 response.
    /// </summary>
    private async Task<object> HandleSelectSlide(HttpListenerContext ctx)
    {
        var body = await ReadBody(ctx);
        if (!body.TryGetProperty("slide", out var sEl))
            return new { error = "missing 'slide'" };
        int slideIdx = sEl.GetInt32();
        return await UI(() =>
        {
            var item = _vm.SlideItems.FirstOrDefault(s => s.SlideIndex == slideIdx);
            if (item is null) return new { error = $"slide {slideIdx} not found" };
            _vm.SelectedSlide = item;
            // The cast makes object the lambda's common return type, since the two anonymous
            // result types differ.
            return (object)new { ok = true, selectedSlide = slideIdx };
        });
    }

    /// <summary>
    /// Moves each listed node relative to one target, then saves the tree once.
    /// </summary>
    private async Task<object> HandleMove(HttpListenerContext ctx)
    {
        var body = await ReadBody(ctx);
        // Each array element must be a JSON string; a number or object makes GetString throw and
        // the request fails with 500.
        var nodeIds = body.TryGetProperty("nodeIds", out var ids)
            ? ids.EnumerateArray().Select(e => e.GetString()!).ToList() : new List<string>();
        var targetId = body.TryGetProperty("targetId", out var t)
            ? t.GetString()!
            : null;
        // Defaults to "below" when absent. An explicit JSON null gives a null posStr, which the
        // switch also maps to Below.
        var posStr = body.TryGetProperty("position", out var p)
            ? p.GetString() : "below";
        if (nodeIds.Count == 0 || targetId == null)
            return new { error = "missing nodeIds or targetId" };

        // Unrecognised values fall back to Below, but the response echoes the raw string. For
        // example, "left" moves below the target and reports position "left".
        var pos = posStr switch
        {
            "above"  => ValdeVoViewModel.DropPosition.Above,
            "inside" => ValdeVoViewModel.DropPosition.Inside,
            _        => ValdeVoViewModel.DropPosition.Below,
        };

        return await UI(() =>
        {
            // If the target is missing, nothing is moved or saved.
            var target = _vm.FindNode(targetId);
            if (target is null) return new { error = $"target '{targetId}' not found" };
            var moved = new List<string>();
            foreach (var nid in nodeIds)
            {
                var node = _vm.FindNode(nid);
                // Unknown source ids are skipped silently, so the moved list may be shorter than
                // nodeIds.
                if (node is null) continue;
                // Nodes move one at a time in array order, each relative to the same target and
                // position.
                _vm.MoveNode(node, target, pos);
                moved.Add(nid);
            }
            // Runs even when no node was found, so the current tree is always saved after a valid
            // target lookup.
            _vm.SaveTreeStructure();
            return (object)new { ok = true, moved, targetId, position = posStr };
        });
    }

    /// <summary>
    /// Assigns one role to each listed node, then saves the tree once.
    /// </summary>
    private async Task<object> HandleSetRole(HttpListenerContext ctx)
    {
        var body = await ReadBody(ctx);
        var nodeIds = body.TryGetProperty("nodeIds", out var ids)
            ? ids.EnumerateArray().Select(e => e.GetString()!).ToList() : new List<string>();
        var roleStr = body.TryGetProperty("role", out var r)
            ? r.GetString() : null;
        if (nodeIds.Count == 0 || roleStr == null)
            return new { error = "missing nodeIds or role" };
        // Parsing ignores case, and as with any Enum.TryParse, a numeric string also parses.
        if (!Enum.TryParse<ShapeRole>(roleStr, ignoreCase: true, out var role))
            return new { error = $"unknown role '{roleStr}'" };

        return await UI(() =>
        {
            var changed = new List<string>();
            foreach (var nid in nodeIds)
            {
                var node = _vm.FindNode(nid);
                // Unknown ids are skipped, and only ids actually changed appear in the response.
                if (node is null) continue;
                node.SetRole(role);
                changed.Add(nid);
            }
            // Saved once after the whole batch rather than once per node.
            _vm.SaveTreeStructure();
            return (object)new { ok = true, role = roleStr, changed };
        });
    }

    // ── SPDX 핸들러 ──────────────────────────────────────────────────────────

    /// <summary>GET /api/spdx?slide=2 — 텍스트 추출</summary>
    private async Task<object> HandleSpdxExtract(HttpListenerContext ctx)
    {
        // Requires a selected presentation, because the extraction reads its file path.
        if (_vm.SelectedPresentation is null)
            return new { error = "프레젠테이션이 선택되지 않았습니다." };

        // The slide must come from the query string; a missing or non-numeric value returns an
        // error without extracting.
        if (!int.TryParse(ctx.Request.QueryString["slide"], out int slideIndex))
            return new { error = "slide 파라미터가 필요합니다. 예: /api/spdx?slide=2" };

        string path = _vm.SelectedPresentation.Path;
        // Extraction runs on a thread-pool task so the COM work does not block the UI thread. It
        // yields the text for the caller and the entries that a later patch is matched against.
        var (text, entries) = await Task.Run(() => _spdx.ExtractSpdx(path, slideIndex));

        // 캐시 (patch 적용 시 재사용)
        _lastSpdxEntries = entries;
        // These fields complete the cache key, so apply can tell whether the cached entries belong
        // to its slide and file.
        _lastSpdxSlide = slideIndex;
        _lastSpdxPath = path;

        // Counts are taken by Type prefix: entries starting "shape:" count as shapes and entries
        // starting "line" count as lines.
        return new
        {
            text,
            slideIndex,
            shapeCount = entries.Count(e => e.Type.StartsWith("shape:")),
            lineCount = entries.Count(e => e.Type.StartsWith("line"))
        };
    }

    /// <summary>POST /api/spdx/apply — 수정된 텍스트 적용</summary>
    private async Task<object> HandleSpdxApply(HttpListenerContext ctx)
    {
        // Applies a TSV patch to one slide, reusing cached entries when they match the slide and
        // file.
        if (_vm.SelectedPresentation is null)
            return new { error = "프레젠테이션이 선택되지 않았습니다." };

        var body = await ReadBody(ctx);

        if (!body.TryGetProperty("slide", out var slideEl))
            return new { error = "missing 'slide'" };
        if (!body.TryGetProperty("patch", out var patchEl))
            return new { error = "missing 'patch'" };

        int slideIndex = slideEl.GetInt32();
        string patchTsv = patchEl.GetString() ?? "";
        // True only when smartTrim is present and true. A non-boolean value makes GetBoolean throw
        // and the request fails with 500.
        bool smartTrim = body.TryGetProperty("smartTrim", out var stEl) && stEl.GetBoolean();

        // 캐시가 없거나 슬라이드·파일이 다르면 재추출
        if (_lastSpdxEntries is null || _lastSpdxSlide != slideIndex || _lastSpdxPath != _vm.SelectedPresentation.Path)
        {
            // Re-extracts whenever the cache is empty, came from another slide or came from
            // another file. This always happens after a previous apply or undo, since both clear
            // the cache.
            string path = _vm.SelectedPresentation.Path;
            var (_, entries) = await Task.Run(() => _spdx.ExtractSpdx(path, slideIndex));
            _lastSpdxEntries = entries;
            _lastSpdxSlide = slideIndex;
            _lastSpdxPath = path;
        }

        var result = await Task.Run(() =>
        {
            // The path is read again inside the task, so it reflects the selection at that moment,
            // while the entries are the cached ones chosen above.
            return _spdx.ApplyPatch(_vm.SelectedPresentation.Path, slideIndex, patchTsv,
                _lastSpdxEntries!, smartTrim);
        });
        _lastSpdxEntries = null; // 적용한 뒤의 글은 캐시와 다르다: 다음 patch는 다시 추출한다.

        // 성공 시 슬라이드 새로고침
        if (result.Ok)
        {
            // Refreshes only on success, so the tree matches the edited slide. A failed patch
            // leaves the view untouched.
            await UI(() => { _vm.RefreshCommand.Execute(null); return true; });
        }

        // In the changes list, texts over 50 characters are cut to their first 50 plus "...". A
        // 60-character text therefore comes back as 53 characters.
        return new
        {
            ok = result.Ok,
            message = result.Message,
            changes = result.Changes.Select(c => new
            {
                shape = c.ShapeName,
                original = c.OriginalText.Length > 50 ? c.OriginalText[..50] + "..." : c.OriginalText,
                @new = c.NewText.Length > 50 ? c.NewText[..50] + "..." : c.NewText
            }),
            violations = result.Violations,
            overflowEntries = result.OverflowEntries.Select(o => new
            {
                id = o.Id,
                shape = o.ShapeName,
                maxHW = o.MaxHW,
                actualHW = o.ActualHW,
                text = o.Text
            }),
            undoCount = _spdx.GetUndoCount(_vm.SelectedPresentation.Path, slideIndex)
        };
    }

    /// <summary>POST /api/spdx/undo — 마지막 저장 취소</summary>
    private async Task<object> HandleSpdxUndo(HttpListenerContext ctx)
    {
        if (_vm.SelectedPresentation is null)
            return new { error = "프레젠테이션이 선택되지 않았습니다." };

        var body = await ReadBody(ctx);
        if (!body.TryGetProperty("slide", out var slideEl))
            return new { error = "missing 'slide'" };

        int slideIndex = slideEl.GetInt32();

        // Uses the current presentation path and the requested slide, so undo history is looked up
        // per file and slide.
        var result = await Task.Run(() =>
            _spdx.Undo(_vm.SelectedPresentation.Path, slideIndex));
        _lastSpdxEntries = null; // 되돌린 글은 캐시와 다르다

        // 성공 시 슬라이드 새로고침
        if (result.Ok)
        {
            // Refreshes only when the undo succeeded.
            await UI(() => { _vm.RefreshCommand.Execute(null); return true; });
        }

        return new
        {
            ok = result.Ok,
            message = result.Message,
            remainingUndo = result.RemainingUndoCount
        };
    }

    /// <summary>POST /api/spdx/apply-multi — 여러 슬라이드 일괄 저장</summary>
    private async Task<object> HandleSpdxApplyMulti(HttpListenerContext ctx)
    {
        // Applies patches to several slides in array order and refreshes at most once at the end.
        if (_vm.SelectedPresentation is null)
            return new { error = "프레젠테이션이 선택되지 않았습니다." };

        var body = await ReadBody(ctx);

        if (!body.TryGetProperty("slides", out var slidesEl))
            return new { error = "missing 'slides'" };
        bool smartTrim = body.TryGetProperty("smartTrim", out var stEl) && stEl.GetBoolean();

        // Captured once, so every slide in the batch is written to the same file even if the
        // selection changes while the batch runs.
        string presentationPath = _vm.SelectedPresentation.Path;
        var results = new List<object>();

        // Each slide is extracted fresh here; the cached entries are neither read nor updated by
        // this handler.
        foreach (var slideEntry in slidesEl.EnumerateArray())
        {
            if (!slideEntry.TryGetProperty("slide", out var sEl) ||
                !slideEntry.TryGetProperty("patch", out var pEl))
            {
                // A malformed entry is reported with slide 0 and the loop continues. A non-numeric
                // slide in a well-formed entry throws instead and fails the whole request with
                // 500.
                results.Add(new { slide = 0, ok = false, message = "missing slide or patch" });
                continue;
            }

            int slideIndex = sEl.GetInt32();
            string patchTsv = pEl.GetString() ?? "";

            // Extraction and apply run in sequence for each slide, so the entries always match
            // that slide's current text.
            var (_, entries) = await Task.Run(() => _spdx.ExtractSpdx(presentationPath, slideIndex));

            var result = await Task.Run(() =>
                _spdx.ApplyPatch(presentationPath, slideIndex, patchTsv, entries, smartTrim));

            results.Add(new
            {
                slide = slideIndex,
                ok = result.Ok,
                message = result.Message,
                violations = result.Violations,
                overflowEntries = result.OverflowEntries.Select(o => new
                {
                    id = o.Id,
                    shape = o.ShapeName,
                    maxHW = o.MaxHW,
                    actualHW = o.ActualHW,
                    text = o.Text
                })
            });
        }

        // COM이 실행 중인 PowerPoint 인스턴스를 리셋하므로, GUI를 단일 새로고침
        if (results.Any(r => ((dynamic)r).ok))
        {
            // Runs once after the loop when at least one result has ok set to true. The dynamic
            // cast reads ok from the anonymous result objects, all of which carry it.
            await UI(() => { _vm.RefreshCommand.Execute(null); return true; });
        }

        return new { results };
    }

    // ── 이미지 핸들러 ─────────────────────────────────────────────────────────

    /// <summary>GET /api/images?slide=2 — 슬라이드 내 이미지 쉐이프 목록</summary>
    private async Task<object> HandleImageList(HttpListenerContext ctx)
    {
        // Lists a slide's image shapes through a fresh PptComService created on a thread-pool
        // task.
        if (_vm.SelectedPresentation is null)
            return new { error = "프레젠테이션이 선택되지 않았습니다." };

        if (!int.TryParse(ctx.Request.QueryString["slide"], out int slideIndex))
            return new { error = "slide 파라미터가 필요합니다." };

        string path = _vm.SelectedPresentation.Path;
        var images = await Task.Run(() =>
        {
            var com = new PptComService();
            return com.GetImageShapes(path, slideIndex);
        });

        return new { images };
    }

    /// <summary>POST /api/images/replace — 이미지 교체 (URL 또는 파일 경로)</summary>
    private async Task<object> HandleImageReplace(HttpListenerContext ctx)
    {
        // Replaces images matched by position, one result per non-empty entry, and always
        // refreshes the view afterwards.
        if (_vm.SelectedPresentation is null)
            return new { error = "프레젠테이션이 선택되지 않았습니다." };

        var body = await ReadBody(ctx);

        if (!body.TryGetProperty("slide", out var sEl))
            return new { error = "missing 'slide'" };
        if (!body.TryGetProperty("replacements", out var repEl))
            return new { error = "missing 'replacements'" };

        int slideIndex = sEl.GetInt32();
        string presentationPath = _vm.SelectedPresentation.Path;

        // One COM service instance serves every replacement in this request.
        var com = new PptComService();
        var results = new List<object>();
        var replacements = repEl.EnumerateArray().ToList();

        foreach (var repl in replacements)
        {
            // Read outside the per-item try, so a missing or non-numeric left, top or imageUrl
            // fails the whole request with 500 instead of one item.
            float left = (float)repl.GetProperty("left").GetDouble();
            float top = (float)repl.GetProperty("top").GetDouble();
            string imageUrl = repl.GetProperty("imageUrl").GetString() ?? "";

            // Empty values are skipped and produce no result entry.
            if (string.IsNullOrEmpty(imageUrl))
                continue;

            try
            {
                string imagePath;
                bool isTempFile = false;

                // Check if it's an existing file path
                if (File.Exists(imageUrl))
                {
                    // A string that names an existing local file is used directly and never
                    // deleted.
                    imagePath = imageUrl;
                }
                else
                {
                    // Download to temp file
                    using var http = new System.Net.Http.HttpClient();
                    // Sets a User-Agent header on the download request.
                    http.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");
                    var imageBytes = await http.GetByteArrayAsync(imageUrl);

                    // Any ".png" in the string, in any case, selects .png; everything else becomes
                    // .jpg. A URL ending in photo.PNG gets .png, and one ending in .webp gets
                    // .jpg.
                    string ext = imageUrl.Contains(".png", StringComparison.OrdinalIgnoreCase) ? ".png" : ".jpg";
                    // A new GUID in the name gives each download its own temp file.
                    imagePath = Path.Combine(Path.GetTempPath(), $"valdevo_{Guid.NewGuid():N}{ext}");
                    await File.WriteAllBytesAsync(imagePath, imageBytes);
                    isTempFile = true;
                }

                try
                {
                    // The shape is located by the given left and top on the requested slide.
                    await Task.Run(() => com.ReplaceImage(presentationPath, slideIndex, left, top, imagePath));
                }
                finally
                {
                    // Downloaded files are removed whether the replacement succeeded or failed,
                    // and errors from the delete are ignored.
                    if (isTempFile)
                    {
                        try { File.Delete(imagePath); } catch { }
                    }
                }
                // Per-item success. A download or COM failure is recorded in the catch below and
                // the loop moves on to the next item.
                results.Add(new { left, top, ok = true });
            }
            catch (Exception ex)
            {
                results.Add(new { left, top, ok = false, error = ex.Message });
            }
        }

        // 성공 시 슬라이드 새로고침
        await UI(() => { _vm.RefreshCommand.Execute(null); return true; });

        // The top-level ok is always true, so callers must check each entry in results.
        return new { ok = true, results };
    }

    /// <summary>POST /api/set-shape-text — 특정 도형의 텍스트만 설정</summary>
    private async Task<object> HandleSetShapeText(HttpListenerContext ctx)
    {
        // Sets one shape's text by name and then refreshes. All three body fields must be present.
        if (_vm.SelectedPresentation is null)
            return new { error = "프레젠테이션이 선택되지 않았습니다." };

        var body = await ReadBody(ctx);
        if (!body.TryGetProperty("slide", out var sEl))
            return new { error = "missing 'slide'" };
        if (!body.TryGetProperty("shapeName", out var nEl))
            return new { error = "missing 'shapeName'" };
        if (!body.TryGetProperty("text", out var tEl))
            return new { error = "missing 'text'" };

        int slide = sEl.GetInt32();
        string shapeName = nEl.GetString() ?? "";
        string text = tEl.GetString() ?? "";

        string path = _vm.SelectedPresentation.Path;
        // A COM failure throws out of the handler, so the refresh is skipped and the response is a
        // 500.
        await Task.Run(() => new PptComService().SetShapeText(path, slide, shapeName, text));
        await UI(() => { _vm.RefreshCommand.Execute(null); return true; });

        // Echoes the inputs, including the full text.
        return new { ok = true, slide, shapeName, text };
    }

    /// <summary>
    /// A path query parameter overrides the selected presentation, so shapes can be listed from a
    /// file that is not selected.
    /// </summary>
    private async Task<object> HandleListShapes(HttpListenerContext ctx)
    {
        var qs = ctx.Request.QueryString;
        string? path = qs["path"] ?? _vm.SelectedPresentation?.Path;
        if (path is null) return new { error = "프레젠테이션이 선택되지 않았습니다." };
        if (!int.TryParse(qs["slide"], out int slide))
            return new { error = "slide 파라미터가 필요합니다." };
        var items = await Task.Run(() => new PptComService().ListShapes(path, slide));
        return new { slide, items };
    }

    /// <summary>
    /// Reports how a named shape's text breaks into lines; slide and shape are both required.
    /// </summary>
    private async Task<object> HandleLineBreaks(HttpListenerContext ctx)
    {
        var qs = ctx.Request.QueryString;
        string? path = qs["path"] ?? _vm.SelectedPresentation?.Path;
        if (path is null) return new { error = "프레젠테이션이 선택되지 않았습니다." };
        if (!int.TryParse(qs["slide"], out int slide))
            return new { error = "slide 파라미터가 필요합니다." };
        string shape = qs["shape"] ?? "";
        if (string.IsNullOrEmpty(shape))
            return new { error = "shape 파라미터가 필요합니다." };
        var lines = await Task.Run(() => new PptComService().GetTextLineBreaks(path, slide, shape));
        // The count is taken from the returned list, and each line is mapped to its number, text,
        // break label and bullet text.
        return new { slide, shape, count = lines.Count, lines = lines.Select(l => new
        {
            line = l.LineNumber, text = l.Text, breakLabel = l.BreakLabel, bullet = l.BulletText
        })};
    }

    /// <summary>JSON body를 파싱해 COM 편집을 수행하고 UI를 새로고침한다.</summary>
    private async Task<object> HandleShapeEdit(HttpListenerContext ctx,
        Func<PptComService, string, int, JsonElement, object> edit)
    {
        // A path in the body overrides the selected presentation. An explicit JSON null for it
        // gives null and returns the "not selected" error.
        var body = await ReadBody(ctx);
        string? path = body.TryGetProperty("path", out var pEl)
            ? pEl.GetString() : _vm.SelectedPresentation?.Path;
        if (path is null) return new { error = "프레젠테이션이 선택되지 않았습니다." };
        if (!body.TryGetProperty("slide", out var sEl))
            return new { error = "missing 'slide'" };
        int slide = sEl.GetInt32();

        // The edit runs on a thread-pool task with a fresh service. If it throws, for example
        // ArgumentException from RequiredString, the refresh below is skipped and the request
        // becomes a 500.
        var result = await Task.Run(() => edit(new PptComService(), path, slide, body));
        await UI(() => { _vm.RefreshCommand.Execute(null); return true; });
        return result;
    }

    /// <summary>
    /// Missing, null or empty values throw ArgumentException. A non-string value such as a number
    /// makes GetString throw instead.
    /// </summary>
    private static string RequiredString(JsonElement body, string name)
        => body.TryGetProperty(name, out var e) && e.GetString() is { Length: > 0 } s
            ? s
            : throw new ArgumentException($"missing '{name}'");

    /// <summary>
    /// Only JSON numbers count. A quoted "12" or a null gives null, and callers then apply their
    /// own defaults.
    /// </summary>
    private static float? OptionalFloat(JsonElement body, string name)
        => body.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number
            ? (float)e.GetDouble()
            : null;

    /// <summary>
    /// Accepts only the literals true and false; any other kind, including the string "true", gives
    /// null.
    /// </summary>
    private static bool? OptionalBool(JsonElement body, string name)
        => body.TryGetProperty(name, out var e)
           && (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False)
            ? e.GetBoolean()
            : null;

    /// <summary>
    /// Non-string kinds, including numbers and null, give null rather than throwing.
    /// </summary>
    private static string? OptionalString(JsonElement body, string name)
        => body.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString()
            : null;

    /// <summary>
    /// Needs shape and newName, and echoes both after the rename.
    /// </summary>
    private static object ShapeRename(PptComService com, string path, int slide, JsonElement body)
    {
        string shape = RequiredString(body, "shape");
        string newName = RequiredString(body, "newName");
        com.RenameShape(path, slide, shape, newName);
        return new { ok = true, slide, shape, newName };
    }

    private static object ShapeGeometryEdit(PptComService com, string path, int slide, JsonElement body)
    {
        string shape = RequiredString(body, "shape");
        // Absent or non-numeric coordinates are passed as null, and SetShapeGeometry receives that
        // mix of values and nulls.
        var geo = new ShapeGeometry(OptionalFloat(body, "left"), OptionalFloat(body, "top"),
                                    OptionalFloat(body, "width"), OptionalFloat(body, "height"));
        com.SetShapeGeometry(path, slide, shape, geo);
        return new { ok = true, slide, shape };
    }

    private static object ShapeDelete(PptComService com, string path, int slide, JsonElement body)
    {
        string shape = RequiredString(body, "shape");
        com.DeleteShape(path, slide, shape);
        return new { ok = true, slide, shape };
    }

    private static object ShapeAddText(PptComService com, string path, int slide, JsonElement body)
    {
        // Defaults apply when fields are absent: left and top 0, width 200, height 22, font size
        // 10, padding 8, colour "#000000". Alignment is always Left and line width always 0.75.
        // Only the exact, case-sensitive string "roundRect" selects the rounded kind.
        var req = new TextShapeRequest(
            Text: RequiredString(body, "text"),
            Left: OptionalFloat(body, "left") ?? 0f,
            Top: OptionalFloat(body, "top") ?? 0f,
            Width: OptionalFloat(body, "width") ?? 200f,
            Height: OptionalFloat(body, "height") ?? 22f,
            Name: OptionalString(body, "name"),
            Kind: OptionalString(body, "kind") == "roundRect"
                ? TextShapeKind.RoundedRectangle : TextShapeKind.Rectangle,
            FillColor: OptionalString(body, "fillColor"),
            FontName: OptionalString(body, "fontName") ?? "",
            FontSize: OptionalFloat(body, "fontSize") ?? 10f,
            Bold: OptionalBool(body, "bold") ?? false,
            FontColor: OptionalString(body, "fontColor") ?? "#000000",
            AutoWidth: OptionalBool(body, "autoWidth") ?? false,
            RightEdge: OptionalFloat(body, "rightEdge"),
            Padding: OptionalFloat(body, "padding") ?? 8f,
            Align: TextAlign.Left,
            LineColor: null,
            LineWidth: 0.75f);
        // The response reports the name returned by the service, which the caller needs for later
        // edits.
        string name = com.AddTextShape(path, slide, req);
        return new { ok = true, slide, shape = name };
    }

    private static object ShapeTextColor(PptComService com, string path, int slide, JsonElement body)
    {
        string shape = RequiredString(body, "shape");
        // Both find and color are required; the count returned by SetTextColor is reported as
        // matches.
        int count = com.SetTextColor(path, slide, shape,
            RequiredString(body, "find"), RequiredString(body, "color"));
        return new { ok = true, slide, shape, matches = count };
    }

    private static object ShapeTextFormat(PptComService com, string path, int slide, JsonElement body)
    {
        string shape = RequiredString(body, "shape");
        // Every field is optional and null when absent or of the wrong JSON kind.
        var patch = new TextFormatPatch(
            Size: OptionalFloat(body, "size"),
            Bold: OptionalBool(body, "bold"),
            Color: OptionalString(body, "color"),
            Spacing: OptionalFloat(body, "spacing"),
            FontName: OptionalString(body, "fontName"));
        com.SetTextFormat(path, slide, shape, patch);
        return new { ok = true, slide, shape };
    }

    // ── 노드·슬라이드 요약 핸들러 ─────────────────────────────────────────────

    /// <summary>GET /api/node/{nodeId} — 노드 상세 정보</summary>
    private async Task<object> HandleNodeDetail(HttpListenerContext ctx, string path)
    {
        // Takes everything after the prefix and unescapes it, so "/api/node/n%201" looks up the id
        // "n 1".
        string nodeId = Uri.UnescapeDataString(path["/api/node/".Length..]);
        return await UI(() =>
        {
            var node = _vm.FindNode(nodeId);
            if (node is null) return new { error = $"node '{nodeId}' not found" };
            return MapNodeDetail(node);
        });
    }

    /// <summary>GET /api/slide/N/summary — 슬라이드 전체 요약</summary>
    private async Task<object> HandleSlideSummary(HttpListenerContext ctx, string path)
    {
        // A path like "/api/slide/3/summary" splits into api, slide, 3 and summary, giving four
        // parts with the number in parts[2]. Extra segments or a non-numeric index return an
        // error.
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4 || !int.TryParse(parts[2], out int slideNum))
            return new { error = "invalid slide summary path" };

        return await UI(() =>
        {
            var item = _vm.SlideItems.FirstOrDefault(s => s.SlideIndex == slideNum);
            if (item is null) return new { error = $"slide {slideNum} not found" };
            // Only the root nodes of that slide; their descendants are added by FlattenNodes.
            var nodes = _vm.RootNodes.Where(n => n.Shape.SlideIndex == slideNum).ToList();
            var flatNodes = new List<object>();
            FlattenNodes(nodes, 0, flatNodes);
            return (object)new
            {
                slideIndex = slideNum,
                title = item.Title,
                nodes = flatNodes
            };
        });
    }

    /// <summary>
    /// Builds the detailed view of one node, with derived line-space figures and its parent and
    /// child ids.
    /// </summary>
    private static object MapNodeDetail(PptNode node)
    {
        var s = node.Shape;
        // Defined only when both heights are positive. For a box height of 100 and a line height
        // of 18, the ratio is about 5.55, which floors to 5.
        int? freeSpaceLines = (s.LineHeight > 0 && s.BoxHeight > 0)
            ? (int?)Math.Floor((double)s.BoxHeight / s.LineHeight)
            : (int?)null;
        // Lines left over after the current text; for the 5 above and 3 lines this is 2. It goes
        // negative when the text has more lines than fit.
        int? currentSkip = freeSpaceLines.HasValue ? freeSpaceLines.Value - s.LineCount : (int?)null;
        // Checked in order: image first, then bullet, then more than one line, otherwise
        // single_line. A bulleted shape with one line is therefore bullet_list.
        string bodyType = s.IsImage ? "image" : s.HasBullet ? "bullet_list" : s.LineCount > 1 ? "paragraph" : "single_line";

        return new
        {
            nodeId      = node.NodeId,
            slideIndex  = s.SlideIndex,
            shapeName   = s.ShapeName,
            role        = s.Role.ToString(),
            roleDisplayName = s.Role.ToDisplayName(),
            bodyType,
            text        = s.FullText,
            lineCount   = s.LineCount,
            freeSpaceLines,
            currentSkip,
            lineHeightPt = s.LineHeight,
            fontSizePt   = s.FontSize,
            boundHeightPt = s.BoundHeight,
            boxHeightPt  = s.BoxHeight,
            isOverflow   = s.IsOverflow,
            hasBullet    = s.HasBullet,
            maxLineHw    = s.MaxLineHw,
            parentNodeId = node.Parent?.NodeId,
            children     = node.Children.Select(c => c.NodeId).ToList()
        };
    }

    /// <summary>
    /// Walks the tree depth-first in pre-order, adding each node before its children, with roots at
    /// depth 0.
    /// </summary>
    private static void FlattenNodes(IEnumerable<PptNode> nodes, int depth, List<object> result)
    {
        foreach (var node in nodes)
        {
            var s = node.Shape;
            int? freeSpaceLines = (s.LineHeight > 0 && s.BoxHeight > 0)
                ? (int?)Math.Floor((double)s.BoxHeight / s.LineHeight)
                : (int?)null;
            // Uses the same precedence as in MapNodeDetail.
            string bodyType = s.IsImage ? "image" : s.HasBullet ? "bullet_list" : s.LineCount > 1 ? "paragraph" : "single_line";

            result.Add(new
            {
                nodeId      = node.NodeId,
                role        = s.Role.ToString(),
                roleDisplayName = s.Role.ToDisplayName(),
                bodyType,
                lineCount   = s.LineCount,
                freeSpaceLines,
                currentSkip = freeSpaceLines.HasValue ? freeSpaceLines.Value - s.LineCount : (int?)null,
                fontSizePt  = s.FontSize,
                maxLineHw   = s.MaxLineHw,
                isOverflow  = s.IsOverflow,
                hasBullet   = s.HasBullet,
                depth,
                parentNodeId = node.Parent?.NodeId,
                children     = node.Children.Select(c => c.NodeId).ToList()
            });
            // Children are added right after their parent, so the flat list keeps tree order.
            FlattenNodes(node.Children, depth + 1, result);
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>WPF UI 스레드에서 함수 실행 후 결과 반환.</summary>
    private async Task<T> UI<T>(Func<T> func)
        => await _dispatcher.InvokeAsync(func);

    /// <summary>
    /// Maps the whole subtree recursively, with the role given as both abbreviation and display
    /// name.
    /// </summary>
    private static object MapNode(PptNode node) => new
    {
        nodeId      = node.NodeId,
        role        = node.Shape.Role.ToAbbr(),
        roleName    = node.Shape.Role.ToDisplayName(),
        text        = node.Shape.TextPreview,
        slideIndex  = node.Shape.SlideIndex,
        isVisible   = node.IsVisible,
        children    = node.Children.Select(MapNode).ToList()
    };

    /// <summary>
    /// Counts every node in the tree. A root with two children, one of which has a child, gives 4.
    /// </summary>
    private static int FlatCount(IEnumerable<PptNode> nodes)
        => nodes.Sum(n => 1 + FlatCount(n.Children));

    /// <summary>
    /// Reads the whole body as UTF-8 and parses it. An empty or invalid body throws JsonException,
    /// and a non-object body makes the handlers' TryGetProperty throw; either case becomes a 500
    /// response.
    /// </summary>
    private static async Task<JsonElement> ReadBody(HttpListenerContext ctx)
    {
        using var reader = new System.IO.StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        return JsonSerializer.Deserialize<JsonElement>(text);
    }

    /// <summary>
    /// Sets the status, content type and byte length before writing. Close ends the response, so
    /// each context is written once.
    /// </summary>
    private static async Task WriteJson(HttpListenerResponse resp, object data, int status = 200)
    {
        resp.StatusCode = status;
        resp.ContentType = "application/json; charset=utf-8";
        var json = JsonSerializer.Serialize(data, _json);
        var bytes = Encoding.UTF8.GetBytes(json);
        resp.ContentLength64 = bytes.Length;
        await resp.OutputStream.WriteAsync(bytes);
        resp.Close();
    }
}
