/*
 * Stores a pen's settings: 2D or 3D mode, whether its color may change, and its color, black by
 * default.
 */
using UnityEngine;

namespace Melritec.Spaces.Drawing {

  [SelectionBase]
  public class DrawingPen : MonoBehaviour{
      public enum Mode { _2D, _3D }
      public Mode mode;
      public bool allowColorChange;
      public Color color = Color.black;
  }
}
