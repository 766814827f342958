/*
 * The product's default practitioner profile: the brand printed on every report and card until the
 * practitioner saves their own, a closing disclaimer line, and the navy accent used for the navy
 * SNS card background.
 */
using FortuneKit.Application.Operations;

namespace KyuseiPro.Application.Operations;

public static class KyuseiBranding
{
    public static PractitionerProfile DefaultProfile { get; } = new(
        Brand: "九星気学 鑑定",
        PractitionerName: "",
        Contact: "",
        Disclaimer: "・本書は九星気学に基づく傾向と目安をお伝えするものであり、将来の結果や成果を保証するものではありません。医療・法律・税務・投資などの専門的判断の代わりにはなりません。",
        AccentColorHex: "#1F2A44");
}
