/*
 * Saves and loads a single CalculationProfile as indented JSON at one file path, which defaults to
 * a per-user local application data folder. Load never throws: a missing, unreadable or malformed
 * file yields null, so callers fall back to built-in defaults, while Save lets I/O errors reach
 * the caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Rulesets;

/// <summary>ユーザー定義流派を JSON ファイルに永続化する。</summary>
/// <remarks>
/// <para>保存先を指定しない場合は
/// <c>%LOCALAPPDATA%\KyuseiPro\user-ruleset.json</c> を使う。</para>
/// <para>列挙値は名前の文字列で保存し、読み込み時も同じ設定で復元する。</para>
/// </remarks>
public sealed class JsonUserRuleSetStore(string? path = null) : IUserRuleSetStore
{
    public const string RuleSetId = "USER_DEFINED";
    public const string DisplayName = "ユーザー定義";

    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively; Load and Save share
    /// these options so both sides agree.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _path = path ?? DefaultPath();

    private static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "KyuseiPro",
        "user-ruleset.json");

    /// <summary>保存済みのプロファイル。ファイルが無い・読めない場合は <c>null</c>（組込み既定に戻す）。</summary>
    public CalculationProfile? Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            // A file holding the JSON literal null also yields null here.
            return JsonSerializer.Deserialize<CalculationProfile>(File.ReadAllText(_path), Options);
        }
        catch
        {
            // 壊れたファイルで起動不能にはしない。組込み既定に戻す。
            return null;
        }
    }

    public void Save(CalculationProfile profile)
    {
        var directory = Path.GetDirectoryName(_path);
        // A bare file name has no directory part, and the file then lands in the current
        // directory.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(_path, JsonSerializer.Serialize(profile, Options));
    }
}
