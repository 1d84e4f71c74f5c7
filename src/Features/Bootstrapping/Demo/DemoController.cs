/*
 * Holds the selected demo scenario, cycles through the scenario list and builds a flow for the
 * current selection. Each change raises PropertyChanged for Selected.
 */
using System.ComponentModel;

namespace dotnet_codex_bootstrapper.Features.Bootstrapping.Demo;

public sealed class DemoController : INotifyPropertyChanged
{
    private DemoScenario SelectedField;

    public DemoController(DemoScenario? Initial = null)
    {
        SelectedField = Initial ?? DemoScenarios.Default;
        SelectedField.Validate();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public DemoScenario Selected
    {
        get => SelectedField;
        // Only Select changes the selection, and each new value is validated before it is stored
        // and announced.
        private set
        {
            value.Validate();
            SelectedField = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
        }
    }

    public IBootstrapperFlow CreateFlow() => new DemoBootstrapperFlow(Selected);

    public void Next() => Select(1);

    public void Previous() => Select(-1);

    private void Select(int Offset)
    {
        IReadOnlyList<DemoScenario> All = DemoScenarios.All;
        int Current = All.ToList().FindIndex(Scenario => Scenario.Name == Selected.Name);
        // Wraps in both directions: from index 0, Previous gives (0 - 1 + Count) % Count, which is
        // the last scenario. Matching is by name, and a selection not in the list counts as index
        // 0.
        Selected = All[((Current < 0 ? 0 : Current) + Offset + All.Count) % All.Count];
    }
}
