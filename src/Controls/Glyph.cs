/*
 * Lists the named glyphs, covering navigation, actions and status marks. None is the first member,
 * so a default Glyph value means no glyph.
 */
namespace PortableManager.App.Controls {
    internal enum Glyph {
        None, Library, Add, Schedule, Help, Settings, Search, List, Grid, Refresh, Download,
        MoreVertical, MoreHorizontal, Folder, External, Check, Close, Warning, Error,
        ChevronDown, ChevronRight, ChevronLeft, Filter, Palette, Edit, Trash, Sort, DragHandle,
        Info, Force, PanelRight, App, Backup, Restore, ArrowUp, ArrowDown, Dot, Minus, Stop,
        Engine, Tag, Portable
    }
}
