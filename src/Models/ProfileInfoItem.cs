namespace Gml.Launcher.Models
{
    /// <summary>
    /// Модель, описывающая информацию о профиле
    /// </summary>
    public class ProfileInfoItem
    {
        /// <summary>
        /// Создает экземпляр класса <see cref="ProfileInfoItem"/>.
        /// </summary>
        public ProfileInfoItem(string key, string value)
        {
            // Values are stored as given, without null checks. The public setters allow changes
            // after construction.
            Key = key;
            Value = value;
        }

        /// <summary>
        /// Поле, название характеристики.
        /// </summary>
        public string Key { get; set; }
        
        /// <summary>
        /// Поле, значение характеристики.
        /// </summary>
        public string Value { get; set; }
    }
}
