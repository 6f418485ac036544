/*
 * Declares a parameterless callback type that returns nothing, so handlers pass no data.
 */
namespace MelreTor.Services
{
    public delegate void ModalAction();

}
