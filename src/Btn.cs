/*
 * Mutable button record: bounds, label, hover and pressed state, and click handler, with no
 * behaviour of its own.
 */
using System;
using System.Drawing;

namespace IxlaNix
{
     class Btn
     {
         public Rectangle R; public string Text; public bool Hover, Down;
         public Action Click; public string Key;
         public bool Enabled = true, Visible = true;
         public string Kind = "slot";
     }
}
