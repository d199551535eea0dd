// Replacement for the maker's GmlCore.Interfaces types (not served) that the launcher names.
namespace GmlCore.Interfaces.User
{
    public interface IUser
    {
        string Name { get; }
        string Uuid { get; }
    }
}

namespace GmlCore.Interfaces.Enums
{
    public enum NewsListenerType
    {
        GmlClientInfo
    }
}
