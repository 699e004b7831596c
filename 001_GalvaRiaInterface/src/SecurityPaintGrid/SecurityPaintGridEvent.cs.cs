/*
 * Grid event delegates; the host variant passes the sender in addition to the type and args.
 */
namespace GalvaRia.Interface.SecurityPaintGrid;

public delegate void GridNotifyHostEventHandler(
    PaintGridEventType type,
    object sender,
    DataGridBaseEventArgs e
);

public delegate void GridNotifyEventHandler(
    PaintGridEventType type,
    DataGridBaseEventArgs e
);
