/*
 * Callback interface that is told the name of a property that changed.
 */
namespace LorraNo.Shared
{
    internal interface ItemChangeListener
    {
        void itemChanged(string propertyName);
    }
}
