using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode
{
    public class ContactParameters { public float max_vel, min_depth, erp, cfm; }   // name free; reached as World.contactp


    public class World
    {
        public World(ThreadVariables threadVariables) => throw null;
        public List<Body> bodies;
        public List<Ode.Joints.Joint> joints;
        internal AutoDisable adis;
        public bool IsAutoDisableEnabled { get => throw null; set => throw null; }
        public uint AutoDisableAverageSamplesCount { get => throw null; set => throw null; }
        public dVector3 Gravity { get => throw null; set => throw null; }
        public float ERP { get => throw null; set => throw null; }
        public float CFM { get => throw null; set => throw null; }
        public ContactParameters contactp;
        public void QuickStep(float stepSize) => throw null;
    }

    public struct AutoDisable
    {
        public int idle_steps;
        public float idle_time;
        public uint average_samples;
        public float linear_average_threshold;
        public float angular_average_threshold;
    }
}
