/*
 * Plain settings for one chat provider, plus a session type. The Get and Set methods and the
 * verb-named setters ActiveProviderId, BaseUrl and Model only read or write the same properties.
 */
using System;
using System.Collections.Generic;

namespace GlyphRendering;

/// <summary>Источник для IDataFetcher: настройки подключения провайдера AI-чата (aiq-settings.json).</summary>
public sealed class DataSource
{
    public string Provider { get; set; }
    public string Endpoint { get; set; }
    public string ApiKey { get; set; }
    public string ModelName { get; set; }
    public string ChatId { get; set; }
    public string Account { get; set; }
    /// <summary>
    /// These defaults go into every chat/completions body as temperature and max_tokens.
    /// </summary>
    public double Temperature { get; set; } = 0.2;
    public int MaxTokens { get; set; } = 2048;

    public string GetProvider() => Provider;
    public string GetEndpoint() => Endpoint;
    public string GetApiKey() => ApiKey;
    public string GetChatId() => ChatId;
    public string GetAccount() => Account;
    public double GetTemperature() => Temperature;
    public int GetMaxTokens() => MaxTokens;
    public void SetApiKey(string v) => ApiKey = v;
    public void SetChatId(string v) => ChatId = v;
    public void SetAccount(string v) => Account = v;
    public void SetTemperature(double v) => Temperature = v;
    public void SetMaxTokens(int v) => MaxTokens = v;

    public void ActiveProviderId(string v) => Provider = v;
    public void BaseUrl(string v) => Endpoint = v;
    public void Model(string v) => ModelName = v;
    public string GetModel() => ModelName;
}

/// <summary>Элемент IDataFetcher: сессия (чат) провайдера AI-чата. Сервисы chat/completions чатов не хранят: сессии — клиента.</summary>
public sealed class DataItem
{
    /// <summary>
    /// A fresh Guid per instance, read-only; ChatProvider finds sessions by comparing this value.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString();
    public string Title { get; set; } = "";
    /// <summary>
    /// User and assistant message objects, serialized before each new question; only text is
    /// stored. Being internal, the list can be filled only from inside this assembly.
    /// </summary>
    internal readonly List<object> Messages = new List<object>();

    public string GetTitle() => Title;
    public string GetId() => Id;
}
