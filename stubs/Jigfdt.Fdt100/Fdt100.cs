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
}
