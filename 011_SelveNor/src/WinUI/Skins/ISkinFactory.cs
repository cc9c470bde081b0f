using System;

namespace SelveNor.WinUI.Skins
{
    /// <summary>
    /// Creates skins for UI components.
    /// </summary>
    public interface ISkinFactory
    {
        /// <summary>Registers a skin base.</summary>
        /// <param name="method">The method to use for constructing the skin.</param>
        /// <param name="defaultContainer">The converter for default containers.</param>
        /// <typeparam name="T">Return value.</typeparam>
        /// <typeparam name="TC">Source Control.</typeparam>
        /// <typeparam name="TX">Container.</typeparam>
        void RegisterSkinBuilder<T, TC, TX>(CreateSkinHandler<T, TC, TX> method, Converter<TC, TX> defaultContainer) where T : ISkinElement;

        /// <summary>Creates the specified value.</summary>
        /// <param name="source">The component to skin.</param>
        /// <param name="value">The skinned element.</param>
        /// <typeparam name="T">New instance Type.</typeparam>
        /// <typeparam name="TC">Original Control Type.</typeparam>
        void Create<T, TC>(TC source, out T value) where T : ISkinElement;

        /// <summary>Creates a new skin.</summary>
        /// <param name="source">The original component.</param>
        /// <param name="container">The container on which the component resides.</param>
        /// <param name="value">The skin.</param>
        /// <typeparam name="T">New instance of.</typeparam>
        /// <typeparam name="TC">Original control type.</typeparam>
        /// <typeparam name="TX">Container type.</typeparam>
        void Create<T, TC, TX>(TC source, TX container, out T value) where T : ISkinElement;
    }
}
