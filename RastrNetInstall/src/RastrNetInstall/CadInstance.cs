namespace RastrNetInstall
{
    /// <summary>Найденная установка САПР: строка списка в MainForm и цель установки.</summary>
    public class CadInstance
    {
        public CadKind Kind { get; set; }
        public bool Selected { get; set; }
        /// <summary>AutoCAD: ProductName из реестра; nanoCAD: имя папки %APPDATA%\Nanosoft\&lt;product&gt;.</summary>
        public string ProductName { get; set; }
        /// <summary>TFM сборки плагина для этого хоста: net48 или net8.0-windows.</summary>
        public string Framework { get; set; }

        public override string ToString()
        {
            return Kind + ": " + ProductName + " [" + Framework + "]";
        }
    }
}
