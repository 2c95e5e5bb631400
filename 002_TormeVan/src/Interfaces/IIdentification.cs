/*
 * Declares a contract for types exposing a settable integer Id.
 */
namespace TormeVan.Interfaces
{
    public interface IIdentification
    {
        int Id { get; set; }
    }
}
