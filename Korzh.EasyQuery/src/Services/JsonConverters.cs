// EasyQueryManagerBase.cs and EasyQueryOptions.cs name this namespace in a using directive; no
// type of it is used, so it is declared empty.
namespace Korzh.EasyQuery.JsonConverters
{
}
