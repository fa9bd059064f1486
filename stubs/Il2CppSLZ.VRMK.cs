// Stand-in for the game's avatar and rig classes (namespace Il2CppSLZ.VRMK), which can't be had here: a plain
// stand-in. The avatar only holds its numbers; each rig call prints one line so the body's refresh can be seen.
using System;
using System.Threading;

namespace Il2CppSLZ.VRMK
{
    public class Avatar
    {
        private static long _lastPointer;

        public Avatar(string name)
        {
            this.name = name;
            Pointer = new IntPtr(Interlocked.Increment(ref _lastPointer));
        }

        public string name { get; }

        /// <summary>
        /// The native object's address: one per Avatar object.
        /// </summary>
        public IntPtr Pointer { get; }

        public float _agility { get; set; }
        public float _strengthUpper { get; set; }
        public float _strengthLower { get; set; }
        public float _vitality { get; set; }
        public float _speed { get; set; }
        public float _intelligence { get; set; }
        public float _massChest { get; set; }
        public float _massPelvis { get; set; }
        public float _massHead { get; set; }
        public float _massArm { get; set; }
        public float _massLeg { get; set; }
        public float _massTotal { get; set; }
    }

    // ---------------------------------------------------------------------
    // RIGS
    // ---------------------------------------------------------------------
    public abstract class Rig
    {
        public void SetAvatar(Avatar avatar)
        {
            Console.WriteLine(GetType().Name + ".SetAvatar " + avatar.name);
        }
    }

    public class PhysicsRig : Rig
    {
        public void CalibrateJoints(Avatar avatar)
        {
            Console.WriteLine("PhysicsRig.CalibrateJoints " + avatar.name);
        }

        public void SetBodyMassDistribution()
        {
            Console.WriteLine("PhysicsRig.SetBodyMassDistribution");
        }

        public void UpdateTotalDerivatives()
        {
            Console.WriteLine("PhysicsRig.UpdateTotalDerivatives");
        }
    }

    public class RemapRig : Rig
    {
    }

    public class ControllerRig : Rig
    {
    }
}
