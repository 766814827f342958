namespace KyuseiPro.Presentation.ViewModels;

/// <summary>
/// 鑑定本文の1段落。ProMenuの段落分割（<c>ReadingText.BodyParagraphs</c>、
/// 本体CRLF改行・各段青字太見出し・空行で段落）をコックピット本文へも適用する契約。
/// 見出しなしは本体の冒頭要約と同じ素の段落スタイル。
/// </summary>
public sealed record CockpitReadingSection(string? Heading, string Body);
