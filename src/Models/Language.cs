using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Gml.Launcher.Models;

/// <summary>
/// Модель, описывающая доступные языки
/// </summary>
public class Language
{
    /// <summary>
    /// Создает экземпляр класса для сериализации.
    /// </summary>
    public Language()
    {
    }
    
    /// <summary>
    /// Создает экземпляр класса <see cref="Language"/>.
    /// </summary>
    [SetsRequiredMembers]
    public Language(string iconPath, string name, CultureInfo culture)
    {
        // SetsRequiredMembers lets callers skip the object initializer, so every required property
        // must be assigned in this constructor.
        IconPath = iconPath;
        Name = name;
        Culture = culture;
    }

    /// <summary>
    /// Получает или задает относительный путь к иконке на диске.
    /// </summary>
    public required string IconPath { get; init; }

    /// <summary>
    /// Получает или задает имя языка (отображается в списке языков).
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Получает или задает информацию о культуре выбранного языка.
    /// </summary>
    public required CultureInfo Culture { get; init; }
}
