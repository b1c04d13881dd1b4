using System;

namespace ValdeVo.Services;

/// <summary>
/// 파워포인트 COM(`PowerPoint.Application`)을 통한 슬라이드 이동.
/// COM 호출은 전용 STA 스레드(RunOnSta) 위에서만 한다.
/// </summary>
public partial class PptComService : IPptComService
{
    /// <summary>
    /// Both numbers are 1-based and must lie within the current slide count. A presentation opened
    /// here is closed afterwards, even on failure. One that was already open stays open.
    /// </summary>
    public void MoveSlide(string presentationPath, int slideIndex, int newIndex)
    {
        RunOnSta(() =>
        {
            dynamic app = GetOrCreateInstance();

            // 대상 문서 핸들 획득
            dynamic pres = FindOpenPresentation(app, presentationPath);
            bool weOpened = pres == null;
            if (weOpened)
            {
                // 열려 있지 않으면 직접 연다.
                pres = OpenOwned(app, presentationPath, MsoFalse, MsoFalse, MsoFalse);
            }

            try
            {
                int total = (int)pres.Slides.Count;
                if (slideIndex < 1 || slideIndex > total ||
                    newIndex < 1 || newIndex > total)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(newIndex),
                        $"쪽 번호는 1~{total} 사이여야 합니다.");
                }

                // The activity check runs before MoveTo, so if it throws the slide order is
                // untouched.
                CheckUserActivity(pres);

                pres.Slides[slideIndex].MoveTo(newIndex);

                ShowIfWatched(pres, newIndex);

                SaveUnlessKept(pres);
            }
            finally
            {
                // 직접 연 문서만 닫는다.
                if (weOpened) SafeClose(pres);
            }
        }, nameof(MoveSlide));
    }
}
