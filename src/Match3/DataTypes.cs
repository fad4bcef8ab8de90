/*
 * Declares three small enums: four directions numbered from 10000, a row-or-column choice, and a
 * selected flag at bit 15.
 */
using Microsoft.Xna.Framework;

namespace Match3
{
    enum Direction
    {
        Right = 10000,
        Left,
        Up,
        Down
    }

    enum RowColumn
    {
        Row,
        Column
    }

    enum GridProperties
    {
        Selected = 0x1 << 15
    }
}
