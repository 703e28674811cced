/*
 * Contract for reporting progress as a current item out of a total, with percentages and a phase
 * label.
 */
namespace Garsalix.Net.NCollector.Core
{
    public interface IProgressingComponent
    {
        int TotalItems { get; }
        int CurrentItem { get; }
        byte Percent { get; }
        string PhaseDescription { get; set; }
        double PercentDouble { get; }
        void IncrementCurrentItem();
    }
}
