namespace GlyphRendering;

/// <summary>Источник для IDataFetcher: настройки подключения провайдера AI-чата.</summary>
public sealed class DataSource
{
}

/// <summary>Элемент IDataFetcher: сессия (чат) провайдера AI-чата.</summary>
public sealed class DataItem
{
}
