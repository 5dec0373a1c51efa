/*
 * Thrown when the locator has no instance of a required service type.
 */
namespace Gml.Launcher.Core.Exceptions;

public class ServiceNotFoundException(Type serviceType)
    : Exception($"Service {serviceType.FullName} is not registered in the locator.");
