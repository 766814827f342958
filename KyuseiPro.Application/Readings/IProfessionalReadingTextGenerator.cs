/*
 * The port through which the application asks for reading text; KyuseiPro.Text's
 * ProfessionalReadingTextGenerator implements it.
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Application.Readings;

public interface IProfessionalReadingTextGenerator
{
    /// <summary>命式とテーマから、【見出し】で区切られた鑑定文を生成する。</summary>
    string Generate(KyuseiChart chart, string theme);

    /// <summary>二人の相性結果から相性鑑定文を生成する。</summary>
    string GenerateCompatibility(KyuseiCompatibilityResult result);
}
