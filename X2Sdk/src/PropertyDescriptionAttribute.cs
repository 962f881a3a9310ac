using System;

namespace X2Sdk
{
    /// <summary>
    /// Describes a public property for a reader of the SDK, with an image.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PropertyDescriptionAttribute : Attribute
    {
        public PropertyDescriptionAttribute(string description, Images image)
        {
            Description = description;
            Image = image;
        }

        public string Description { get; private set; }
        public Images Image { get; private set; }
    }
}
