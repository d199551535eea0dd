/*
 * Exception that records the service type that could not be found, exposing it through a read-only
 * property set once in the constructor.
 */
using System;

namespace Gml.Launcher.Core.Exceptions;

public class ServiceNotFoundException : Exception
{
    public ServiceNotFoundException(Type serviceType)
    {
        NotFoundedService = serviceType;
    }
    
    public Type NotFoundedService { get; }
}
