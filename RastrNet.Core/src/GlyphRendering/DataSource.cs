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
    public double Temperature { get; set; } = 0.2;
    public int MaxTokens { get; set; } = 2048;

    public string A() => Provider;
    public string a() => Endpoint;
    public string B() => ApiKey;
    public string b() => ModelName;
    public string C() => ChatId;
    public string c() => Account;
    public double D() => Temperature;
    public int d() => MaxTokens;
    public void A(string v) => Provider = v;
    public void a(string v) => Endpoint = v;
    public void B(string v) => ApiKey = v;
    public void b(string v) => ModelName = v;
    public void C(string v) => ChatId = v;
    public void c(string v) => Account = v;
    public void A(double v) => Temperature = v;
    public void A(int v) => MaxTokens = v;

    public void ActiveProviderId(string v) => Provider = v;
    public void BaseUrl(string v) => Endpoint = v;
    public void Model(string v) => ModelName = v;
    public string GetModel() => ModelName;
}

/// <summary>Элемент IDataFetcher: сессия (чат) провайдера AI-чата. Сервисы chat/completions чатов не хранят: сессии — клиента.</summary>
public sealed class DataItem
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public string Title { get; set; } = "";
    internal readonly List<object> Messages = new List<object>();

    public string A() => Id;
    public string a() => Title;
    public string GetId() => Id;
}
