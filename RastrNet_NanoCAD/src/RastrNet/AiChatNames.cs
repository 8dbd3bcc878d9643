// Имена, под которыми формы и команды обоих плагинов зовут AI-чат ядра (GlyphRendering):
// настройки (aiq-settings.json), сессию чата и провайдера. Файл входит и в сборку AutoCAD.
global using AiChatSettings = GlyphRendering.DataSource;
global using AiProviderSettings = GlyphRendering.DataSource;
global using ChatSession = GlyphRendering.DataItem;
global using AiChatProvider = GlyphRendering.ChatProvider;
global using ChatListClient = GlyphRendering.ChatProvider;
global using ChatProvider = GlyphRendering.ChatProvider;
