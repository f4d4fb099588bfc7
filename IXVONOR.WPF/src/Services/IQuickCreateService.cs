/*
 * Declares two generic methods that take a title, both limited to classes with parameterless
 * constructors, plus an OnEntityCreated event.
 */
using System;

namespace IXVONOR.WPF.Services
{
    public interface IQuickCreateService
    {
        bool ShowQuickCreateDialog<T>(string title) where T : class, new();
        T QuickCreate<T>(string title) where T : class, new();
        event Action<EntityCreatedEventArgs> OnEntityCreated;
    }
}
