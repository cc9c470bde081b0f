using System;

namespace SelveNor
{
    ///<summary>
    ///describes service for group of modules objectbuilders
    ///</summary>
    public interface IClassFactoryObjectBuilder
    {
        /// <summary>
        /// Creates new instance by <see cref="Type"/> and sets all property dependencies without registartion in factory
        /// </summary>
        /// <param name="createType">type to create instance</param>
        /// <param name="attemptDefault">indicate if call default ctor in priority</param>
        object CreateObjectByType(Type createType, bool attemptDefault);

        /// <summary>
        /// Sets dependency factory attribute
        /// </summary>
        /// <param name="classFactory">dependency factory</param>
        void SetParent(IClassFactory classFactory);

        /// <summary>
        /// Injects dependent properties, marked by <see cref="PropertyInjectionAttribute"/>
        /// </summary>
        void InjectDependentProperties(object service);
    }
}
