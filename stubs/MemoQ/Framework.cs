// Stand-in for memoQ's plugin SDK (MemoQ.Addins.Common.Framework): the module contract through
// which memoQ starts a plugin.
namespace MemoQ.Addins.Common.Framework
{
    public interface IModuleEnvironment
    {
    }

    public interface IModule
    {
        void Initialize(IModuleEnvironment env);
        void Cleanup();
        bool IsActivated { get; }
    }
}
