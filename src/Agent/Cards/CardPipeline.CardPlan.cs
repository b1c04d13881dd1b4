/*
 * Holds everything PrepareAsync measured for a job: the split job, template layout, title and
 * per-role budgets, per-position budgets, sample wording and report text. AllCards flattens every
 * slide's cards in slide order and builds a new list on each access.
 */
using ValdeVo.Agent.Tools;
using ValdeVo.Models;
using ValdeVo.PowerPoint;
using ValdeVo.Services;

namespace ValdeVo.Agent.Cards;

public sealed partial class CardPipeline
{
    public sealed record CardPlan(CardJob Job, SlideCards Template, TextBudget TitleBudget,
        IReadOnlyList<TextBudget> Budgets,
        IReadOnlyList<(TextBudget Title, IReadOnlyList<TextBudget> Sections)> PositionBudgets,
        CardLayoutSample Sample, string Report)
    {
        public IReadOnlyList<CardSpec> AllCards => Job.Slides.SelectMany(s => s.Cards).ToList();
    }
}
