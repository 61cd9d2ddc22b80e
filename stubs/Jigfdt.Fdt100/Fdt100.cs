// Stand-in for the FDT 1.2 COM interfaces (Jigfdt.Fdt100) that the DTM names.
namespace Jigfdt.Fdt100
{
    public interface IDtm
    {
    }

    public interface IDtmActiveXControl
    {
        bool Init(string invokeId, string functionCall, IDtm dtm);
        bool PrepareToRelease();
    }

    public interface IFdtActiveX
    {
        bool CloseActiveXControlRequest(string invokeId);
    }

    public interface IFdtContainer
    {
    }

    /// <summary>The frame's progress display.</summary>
    public interface IDtmEvents
    {
        bool OnProgress(string invokeId, string title, short percentage, bool show);
    }

    /// <summary>The frame's user dialog: shows an FDT user message and gives the user's answer.</summary>
    public interface IFdtDialog
    {
        string UserDialog(string invokeId, string xmlDocument);
    }

    /// <summary>The frame's audit trail.</summary>
    public interface IDtmAuditTrailEvents
    {
        bool OnAuditTrailEvent(string systemTag, string xmlDocument);
    }
}
