/*
 * The editions a FortuneKit program can be built as; the program fixes its own (AppEdition.Kind)
 * and derives its feature flags from it.
 */
namespace FortuneKit.Application.Startup;

public enum FortuneEditionKind
{
    Learning,
    Trial,
    Standard,
    Pro,
    Premium
}
