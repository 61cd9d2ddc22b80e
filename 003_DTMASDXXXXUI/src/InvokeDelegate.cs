/*
 * Declares the parameterless delegate used to queue InvokeActiveX onto the panel's thread through
 * BeginInvoke.
 */
namespace DTMASDXXXX.UI
{
    internal delegate void InvokeDelegate();
}
