/*
 * Declares, in the System.ServiceModel namespace, minimal attribute types for methods, interfaces
 * and parameters, plus an empty CommunicationException. Each type holds at most one settable
 * property.
 */
using System;
namespace System.ServiceModel
{
    [AttributeUsage(AttributeTargets.Method)]
    public class OperationContractAttribute : Attribute
    {
        public bool IsOneWay { get; set; }
    }
    [AttributeUsage(AttributeTargets.Interface)]
    public class ServiceContractAttribute : Attribute
    {
        public Type CallbackContract { get; set; }
    }
    [AttributeUsage(AttributeTargets.Parameter)]
    public class MessageParameterAttribute : Attribute
    {
        public string Name { get; set; }
    }
    public class CommunicationException : Exception
    {
    }
}
