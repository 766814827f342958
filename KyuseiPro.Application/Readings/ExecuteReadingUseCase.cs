/*
 * Runs one reading: the request's rule set is looked up in the catalog, the engine computes the
 * chart with that rule set's calculation profile, and the chart is stamped with the request's rule
 * set id (the engine itself never knows it). Execute adds the reading text for the request's theme.
 * An unknown rule set id throws from the catalog.
 */
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Rulesets;

namespace KyuseiPro.Application.Readings;

public sealed class ExecuteReadingUseCase(
    IRuleSetCatalog ruleSetCatalog,
    IKyuseiCalculationEngine engine,
    IProfessionalReadingTextGenerator textGenerator)
{
    public KyuseiChart ComputeChart(ReadingRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var ruleSet = ruleSetCatalog.GetRequired(request.RuleSetId);
        var profile = new BirthProfile(request.DisplayName, request.BirthDate, request.BirthTime, request.Gender);
        return engine.Calculate(profile, ruleSet.Profile) with { RuleSetId = ruleSet.RuleSetId };
    }

    public ReadingOutput Execute(ReadingRequest request)
    {
        var chart = ComputeChart(request);
        return new ReadingOutput(chart, textGenerator.Generate(chart, request.Theme));
    }
}
