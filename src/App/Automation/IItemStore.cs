/*
 * Declares a disposable contract for listing, adding and name-based removal of LayoutSettings
 * items.
 */
using System.Collections.Generic;

namespace App.Automation
{
    public interface IItemStore : System.IDisposable
    {
        List<LayoutSettings> GetItems();
        void AddItem(LayoutSettings rule);
        void RemoveByName(string name);
    }
}
