/*
 * Lists four icicle variants, plain and mirrored; Size, the last member, has the value 4, the
 * count of members before it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ProjectMercury;
using ProjectMercury.Emitters;
using ProjectMercury.Renderers;

namespace Match3
{
    enum IceicleTypes
    {
        One,
        Two,
        OneMirrowed,
        TwoMirrowed,
        Size
    }
}
