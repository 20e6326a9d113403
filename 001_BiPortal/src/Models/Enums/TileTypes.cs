/*
 * Tile kinds: custom, asset or asset board; Custom is the default.
 */
namespace BiPortal.Models.Enums;

public enum TileTypes
{
    Custom, Asset, AssetBoard
}
