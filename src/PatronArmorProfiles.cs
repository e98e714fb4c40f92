/*
 * The radius of each plate of the Patron's armour around its bone, as a share of the bone's
 * length. Each profile holds 8 rows up the bone (for the shoulder cap, 8 angles from its pole to
 * its brim) of 24 columns round it, one column per 15 degrees starting straight ahead, row by row
 * as PatronArmorModel reads them. The profiles are smooth: the radius changes evenly from the
 * first row to the last, and only the torso is flattened front to back.
 */
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static class PatronArmorProfiles
    {
        private const int rows = 8, cols = 24;

        public static readonly float[] Shoulder = Profile(0.26f, 0.30f, 0f);
        public static readonly float[] UpperArm = Profile(0.18f, 0.15f, 0f);
        public static readonly float[] ForeArm = Profile(0.17f, 0.12f, 0f);
        public static readonly float[] Shin = Profile(0.13f, 0.085f, 0f);
        // wider at the sides (90 and 270 degrees) than at the front and back
        public static readonly float[] Torso = Profile(0.30f, 0.36f, 0.15f);

        // first and last are the radii of the first and last rows; oval squeezes the front and
        // back by that share and widens the sides by the same
        private static float[] Profile(float first, float last, float oval)
        {
            float[] profile = new float[rows * cols];
            for (int i = 0; i < rows; i++)
            {
                float radius = Mathf.Lerp(first, last, i / (float)(rows - 1));
                for (int j = 0; j < cols; j++)
                {
                    float angle = j * 2f * Mathf.PI / cols;
                    profile[i * cols + j] = radius * (1f - oval * Mathf.Cos(2f * angle));
                }
            }
            return profile;
        }
    }
}
