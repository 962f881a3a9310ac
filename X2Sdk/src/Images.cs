namespace X2Sdk
{
    /// <summary>
    /// The image shown beside a described property, see <see cref="PropertyDescriptionAttribute"/>.
    /// </summary>
    public enum Images
    {
        Light
    }
}
