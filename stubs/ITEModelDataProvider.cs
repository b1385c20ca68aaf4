// Replacement for the host program's IDEA.CommonModels.Interfaces.ITEModelDataProvider; the library's caller implements it.
namespace IDEA.CommonModels.Interfaces;

public interface ITEModelDataProvider
{
    string ReadModelParameters(string name);
}
