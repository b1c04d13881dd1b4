/*
 * Maps each ShapeRole to two user-facing Korean labels, a short abbreviation and a longer display
 * name, and sorts roles into image and text groups. Both label switches list the same roles, and
 * any role outside them, such as None, falls back to "?" or "미분류". IsImageRole names the three
 * image-slot roles, and IsTextRole is defined through it, so no role can be both and adding an
 * image role needs only one change.
 */
namespace ValdeVo.Models
{
    /// <summary>
    /// ShapeRole의 약칭 표시 및 분류 유틸리티.
    /// </summary>
    public static class ShapeRoleExtensions
    {
        /// <summary>
        /// 사용자에게 약칭으로 표시
        /// </summary>
        public static string ToAbbr(this ShapeRole role) => role switch
        {
            ShapeRole.Chapter => "단원",
            ShapeRole.Title => "제목",
            ShapeRole.Outline1 => "개요1",
            ShapeRole.Outline2 => "개요2",
            ShapeRole.Outline3 => "개요3",
            ShapeRole.Outline4 => "개요4",
            ShapeRole.Outline5 => "개요5",
            ShapeRole.Outline6 => "개요6",
            ShapeRole.Outline7 => "개요7",
            ShapeRole.Outline8 => "개요8",
            ShapeRole.Outline9 => "개요9",
            ShapeRole.ListItem => "목록",
            ShapeRole.Body => "본문",
            ShapeRole.Caption => "PicT",
            ShapeRole.PageNumber => "쪽번",
            ShapeRole.Footer => "하단",
            ShapeRole.ContentImage => "그림",
            ShapeRole.DecorativeImage => "장식",
            ShapeRole.BulletIcon => "아콘",
            _ => "?",
        };

        /// <summary>
        /// UI 표시용 전체 이름
        /// </summary>
        public static string ToDisplayName(this ShapeRole role) => role switch
        {
            ShapeRole.Chapter => "단원",
            ShapeRole.Title => "제목",
            ShapeRole.Outline1 => "개요 1",
            ShapeRole.Outline2 => "개요 2",
            ShapeRole.Outline3 => "개요 3",
            ShapeRole.Outline4 => "개요 4",
            ShapeRole.Outline5 => "개요 5",
            ShapeRole.Outline6 => "개요 6",
            ShapeRole.Outline7 => "개요 7",
            ShapeRole.Outline8 => "개요 8",
            ShapeRole.Outline9 => "개요 9",
            ShapeRole.ListItem => "목록 항목",
            ShapeRole.Body => "본문",
            ShapeRole.Caption => "그림 제목",
            ShapeRole.PageNumber => "페이지 번호",
            ShapeRole.Footer => "바닥글",
            ShapeRole.ContentImage => "콘텐츠 이미지",
            ShapeRole.DecorativeImage => "장식용 이미지",
            ShapeRole.BulletIcon => "불릿 아이콘",
            _ => "미분류",
        };

        /// <summary>
        /// 이미지 슬롯 역할인지 판단.
        /// </summary>
        public static bool IsImageRole(this ShapeRole role)
            => role is ShapeRole.ContentImage or ShapeRole.DecorativeImage or ShapeRole.BulletIcon;

        /// <summary>
        /// Every role that is neither None nor an image role counts as text, so Caption and
        /// PageNumber are text roles, and a new enum member is treated as text unless it is added
        /// to IsImageRole.
        /// </summary>
        public static bool IsTextRole(this ShapeRole role)
            => role is not ShapeRole.None && !role.IsImageRole();
    }
}
