/*
 * Names the two CAD families the installer can discover and target.
 */
namespace RastrNetInstall
{
    public enum CadKind { AutoCAD, NanoCAD }
}
