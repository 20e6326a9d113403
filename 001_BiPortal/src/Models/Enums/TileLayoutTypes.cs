/*
 * Tile layout modes: tiles or asset board; Tiles is the default.
 */
namespace BiPortal.Models.Enums;

public enum TileLayoutTypes
{
    Tiles, AssetBoard
}
