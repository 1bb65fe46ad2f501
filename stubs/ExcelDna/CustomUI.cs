// Stand-in for Excel-DNA's ribbon types (ExcelDna.Integration.CustomUI): the members the add-in
// calls; the stand-in host reads the ribbon XML and calls the callbacks it names.
namespace ExcelDna.Integration.CustomUI
{
    public interface IRibbonUI
    {
        void Invalidate();
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }

    public abstract class ExcelRibbon
    {
        public virtual string GetCustomUI(string RibbonID) => null;
    }
}
