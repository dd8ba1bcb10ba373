/*
 * Names five settings file kinds, numbered 0 to 4 in declared order.
 */
namespace Velsara.PdfWriter {
    public enum PdfSettingsFileType {
        Settings,

        User,

        RunOnce,

        Global,

        Defaults
    }
}
