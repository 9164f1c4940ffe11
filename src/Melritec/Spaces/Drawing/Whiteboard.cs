/*
 * Marks a board as small or large and hides its own Renderer on Awake.
 */
using UnityEngine;

namespace Melritec.Spaces.Drawing {

  [SelectionBase]
  public class Whiteboard : MonoBehaviour {

      public enum Size { Small, Large }
      public Size size;

      void Awake()
      {
          GetComponent<Renderer>().enabled = false;
      }

  }
}
