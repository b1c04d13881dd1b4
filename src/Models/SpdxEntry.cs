using System;

namespace ValdeVo.Models;

/// <summary>
/// SPDX 문서 한 줄(텍스트 상자/개체/스피커 노트)
/// </summary>
public record SpdxEntry(
    int Id,           // 고유 ID
    int ParentId,     // 부모 ID (-1이면 최상위)
    string Type,      // slide / shape / model_section / speaker_note
    int MaxHW,        // 최대 크기 (폰트는 FontSize로)
    float FontSize,   // 폰트 크기 (shape만)
    string RoleHint,  // 제목/본문 등 (근거 없으면 "")
    string Text,      // 텍스트 내용
    int SlideIndex,   // 몇 번째 슬라이드 (0부터)
    string ShapeName, // 개체 이름
    int? LineIndex    // 발표자 노트 한 줄 번호 (0부터)
);
