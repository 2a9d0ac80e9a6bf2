/*
 * Gathers fixed numeric constants in three static classes: athlete movement and jump figures, ball
 * physics values, and court and net measurements. Every value is a const, so readers share no
 * mutable state and need no setup or call order.
 */
using UnityEngine;

namespace Siatkowka
{
    public static class ATHLETE
    {
        public const float runSpeed = 5.2f, sprintSpeed = 6.2f, accel = 16f, turnRate = 9f;
        public const float reach = 2.36f;
        public const float spikeJump = 0.95f, blockJump = 0.62f, serveJump = 0.75f;
    }

    public static class PHYS
    {
        public const float g = 9.81f, ballR = 0.105f;
        public const float drag = 0.0125f;      // kg/m per (m/s)^2
        public const float magnus = 0.0055f;
        public const float substep = 1f / 240f;
    }

    public static class COURT
    {
        public const float halfLen = 9f, halfWid = 4.5f, attackLine = 3f;
        public const float netTop = 2.43f;      // men's net
        public const float netHeight = 1.0f;
        public const float antennaZ = 4.5f;    // antennas on the sidelines
        public const float postZ = 5.5f;
    }
}
