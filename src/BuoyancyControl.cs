/*
 * Runs two discrete PID loops, one holding platform velocity and one holding depth, that each turn
 * a measurement into a bellows drive command. Each step filters the measurement into y1 with a
 * per-step change y2, forms v from weighted set-point error, measurement derivative and integral,
 * clips v to uLow..uHigh to get u, updates the integral with an anti-windup term, and converts u
 * to a count rate sent to Elmo as extend (zero or positive) or retract (negative). Loop state
 * lives in static fields of the private PlatVel and Depth structs and persists between calls until
 * the matching reset method zeroes it. Both steps fill one shared PIDLogValues record and return a
 * copy.
 */
using System;
using Microsoft.SPOT;

namespace miniCPF
{
    public static class BuoyancyControl
    {
        /// <summary>
        /// Shared result record; filled by whichever PID step ran last and returned by value.
        /// </summary>
        private static PIDLogValues BCPIDLogValues;

        /*-------------------------------------------
         * resetPVPID()
         * 
         * Clears the platform velocity PID state
         *------------------------------------------*/
        public static void resetPVPID()
        {
            // Zeroing y1 and y2 restarts the derivative filter, so the first step after a reset
            // sees the whole measurement as a jump: y2 = p2 * measurement.
            PlatVel.I = 0.0;
            PlatVel.y1 = 0.0;
            PlatVel.y2 = 0.0;
            PlatVel.v = 0.0;
            PlatVel.u = 0.0;
            PlatVel.uCPS = 0;
        }

        /*-------------------------------------------
         * resetDepthPID()
         * 
         * Clears the depth PID state
         *------------------------------------------*/
        public static void resetDepthPID()
        {
            Depth.I = 0.0;
            Depth.y1 = 0.0;
            Depth.y2 = 0.0;
            Depth.v = 0.0;
            Depth.u = 0.0;
            Depth.uCPS = 0;
        }

        /*-------------------------------------------
         * PIDPlatformVelocity()
         * 
         * One step of the platform velocity PID.
         * Drives the bellows and returns the loop values for logging.
         *------------------------------------------*/
        public static PIDLogValues PIDPlatformVelocity(double velocitySetPoint, double currentPlatVel)
        {
            // filtered derivative of the measurement
            PlatVel.y2 = PlatVel.p1 * PlatVel.y2 + PlatVel.p2 * (currentPlatVel - PlatVel.y1);
            // y1 is the filtered measurement and y2 its change per step; from y1 = y2 = 0 and a
            // velocity of 0.1, y2 = 0.25947 * 0.1 ≈ 0.026 and y1 becomes the same.
            PlatVel.y1 += PlatVel.y2;

            PlatVel.v = PlatVel.K * (PlatVel.B * velocitySetPoint - PlatVel.y1) - PlatVel.p4 * PlatVel.y2 + PlatVel.I;

            // actuator saturation
            if (PlatVel.v < PlatVel.uLow)
            {
                PlatVel.u = PlatVel.uLow;
            }
            else if (PlatVel.v > PlatVel.uHigh)
            {
                PlatVel.u = PlatVel.uHigh;
            }
            else
            {
                PlatVel.u = PlatVel.v;
            }

            // integral with anti-windup reset
            PlatVel.I = PlatVel.I + PlatVel.p3 * (velocitySetPoint - PlatVel.y1) + PlatVel.p5 * (PlatVel.u - PlatVel.v);

            // Scaling by COUNTSperREV (2000) gives a count rate; the int cast truncates toward
            // zero, so any |u| below 0.0005 yields 0, which goes to extendBellows.
            PlatVel.uCPS = (int)(PlatVel.u * configFile.COUNTSperREV);

            if (PlatVel.uCPS >= 0)
            {
                Elmo.extendBellows(PlatVel.uCPS);
            }
            else
            {
                // retractBellows receives the negative count rate unchanged.
                Elmo.retractBellows(PlatVel.uCPS);
            }

            BCPIDLogValues.I = PlatVel.I;
            BCPIDLogValues.PV = currentPlatVel;
            BCPIDLogValues.setPoint = velocitySetPoint;
            BCPIDLogValues.u = PlatVel.u;
            BCPIDLogValues.uCPS = PlatVel.uCPS;
            BCPIDLogValues.v = PlatVel.v;
            BCPIDLogValues.y1 = PlatVel.y1;
            BCPIDLogValues.y2 = PlatVel.y2;

            return BCPIDLogValues;
        }

        /*-------------------------------------------
         * PIDDepth()
         * 
         * One step of the depth PID. Depths are taken as negative.
         * Drives the bellows and returns the loop values for logging.
         *------------------------------------------*/
        public static PIDLogValues PIDDepth(double depthSetPoint, double measuredDepth)
        {
            // Both values are forced negative, so a set point of 7 or -7 is treated as -7 and the
            // loop works in below-surface coordinates.
            depthSetPoint = -1.0 * Math.Abs(depthSetPoint);
            measuredDepth = -1.0 * Math.Abs(measuredDepth);

            // filtered derivative of the measurement
            Depth.y2 = Depth.p1 * Depth.y2 + Depth.p2 * (measuredDepth - Depth.y1);
            // Same filter with p1 = 0.4 and p2 = 0.2: a measured depth stepping from 0 to -1 gives
            // y2 = -0.2 and y1 = -0.2 on the first step.
            Depth.y1 += Depth.y2;

            Depth.v = Depth.K * (Depth.B * depthSetPoint - Depth.y1) - Depth.p4 * Depth.y2 + Depth.I;

            // actuator saturation
            if (Depth.v < Depth.uLow)
            {
                Depth.u = Depth.uLow;
            }
            else if (Depth.v > Depth.uHigh)
            {
                Depth.u = Depth.uHigh;
            }
            else
            {
                Depth.u = Depth.v;
            }

            // integral with anti-windup reset
            Depth.I = Depth.I + Depth.p3 * (depthSetPoint - Depth.y1) + Depth.p5 * (Depth.u - Depth.v);

            Depth.uCPS = (int)(Depth.u * configFile.COUNTSperREV);

            if (Depth.uCPS >= 0)
            {
                Elmo.extendBellows(Depth.uCPS);
            }
            else
            {
                Elmo.retractBellows(Depth.uCPS);
            }

            BCPIDLogValues.I = Depth.I;
            BCPIDLogValues.PV = measuredDepth;
            BCPIDLogValues.setPoint = depthSetPoint;
            BCPIDLogValues.u = Depth.u;
            BCPIDLogValues.uCPS = Depth.uCPS;
            BCPIDLogValues.v = Depth.v;
            BCPIDLogValues.y1 = Depth.y1;
            BCPIDLogValues.y2 = Depth.y2;

            return BCPIDLogValues;
        }

        // Platform velocity PID parameters and state
        private struct PlatVel
        {
            public const double K = configFile.KPlatVel;
            public const double Ti = configFile.TiPlatVel;
            public const double Td = configFile.TdPlatVel;
            public const double Tf = configFile.TfPlatVel;
            public const double Tt = configFile.TtPlatVel;
            public const double B = configFile.BPlatVel;
            public const double uLow = configFile.uLowPlatVel;
            public const double uHigh = configFile.uHighPlatVel;
            public const double h = configFile.hPlatVel;

            /// <summary>
            /// p1 to p5 are fixed numbers here and do not follow Ti, Td, Tf, Tt or h; only K, B and
            /// the output limits are taken from configFile.
            /// </summary>
            public static double den = 7.7081;
            public static double p1 = 2.5281000000000002 / den;
            public static double p2 = 2.0 / den;
            public static double p3 = 0.0016;
            public static double p4 = 808.0;
            public static double p5 = 0.01;

            /// <summary>
            /// Loop state persists between calls; resetPVPID zeroes it.
            /// </summary>
            public static double I = 0.0;
            public static double y1 = 0.0;
            public static double y2 = 0.0;
            public static double v = 0.0;
            public static double u = 0.0;
            public static int uCPS = 0;
        }

        // Depth PID parameters and state
        private struct Depth
        {
            public const double K = configFile.KDepth;
            public const double Ti = configFile.TiDepth;
            public const double Td = configFile.TdDepth;
            public const double Tf = configFile.TfDepth;
            public const double Tt = configFile.TtDepth;
            public const double B = configFile.BDepth;
            public const double uLow = configFile.uLowDepth;
            public const double uHigh = configFile.uHighDepth;
            public const double h = configFile.hDepth;

            public static double den = 10.0;
            public static double p1 = 4.0 / den;
            public static double p2 = 2.0 / den;
            public static double p3 = 6e-07;
            public static double p4 = 0.12;
            public static double p5 = 1e-06;

            /// <summary>
            /// Loop state persists between calls; resetDepthPID zeroes it.
            /// </summary>
            public static double I = 0.0;
            public static double y1 = 0.0;
            public static double y2 = 0.0;
            public static double v = 0.0;
            public static double u = 0.0;
            public static int uCPS = 0;
        }

        public struct PIDLogValues
        {
            public double setPoint;
            public double PV;
            public double y1;
            public double y2;
            public double I;
            public double v;
            public double u;
            /// <summary>
            /// Holds the integer count rate as a double.
            /// </summary>
            public double uCPS;
        }
    }
}
