// Replacement for the host program's IDEA.Hardware.Services.DeviceServiceManager: one instance per service type.
using System;
using System.Collections.Concurrent;

namespace IDEA.Hardware.Services;

public class DeviceServiceManager
{
    private readonly ConcurrentDictionary<Type, object> _services = new();

    public static DeviceServiceManager Instance { get; } = new();

    public T GetService<T>() where T : class, new()
    {
        return (T)_services.GetOrAdd(typeof(T), _ => new T());
    }
}
