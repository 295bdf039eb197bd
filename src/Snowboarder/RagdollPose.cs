/*
 * Stores one target joint value and one weight, called a mask, for every body part, and combines
 * whole poses joint by joint. The arithmetic operators and Subtract work on values only and reset
 * every mask to 1. interpPose and blendPose also read and combine the masks. Poses can be saved to
 * and loaded from an XML file with one JointPose element per body part, and the ref-based static
 * methods write into an existing pose instead of creating a new one.
 */
using System;
using System.Xml;
using Elnevo.Utilities;

namespace Snowboarder
{
    // used to store the joint poses required to put the ragdoll in a specific 
    // configuration. Now with ability to blend poses.
    class RagdollPose
    {
        // ------------------------------------------------------------------ //
        // Internal structure

        public struct JointPose
        {
            /// <summary>
            /// Value is the joint's target, and Mask weights how strongly this joint counts when
            /// poses are interpolated or blended.
            /// </summary>
            public JointPose(float val, float mask) { Value = val; Mask = mask; }
            public float Value;
            public float Mask;
        }
        /// <summary>
        /// Indexed by (int)BodyPartType with BP_SIZE as the length; a new pose starts with every
        /// value and mask at 0.
        /// </summary>
        JointPose[] _JointPoses = new JointPose[(int)BodyPartType.BP_SIZE];

        // ------------------------------------------------------------------ //
        // Constructor

        public RagdollPose() { }

        // ------------------------------------------------------------------ //
        // Operators

        public static RagdollPose operator- (RagdollPose left, RagdollPose right)
        {
            // The result's masks are all 1, whatever the operands' masks were, because the
            // two-argument setJointPose is used.
            RagdollPose outPose = new RagdollPose();
            for (int j = 0; j < (int)BodyPartType.BP_SIZE; ++j)
            {
                float lval = left.getJointPoseValue((BodyPartType)j);
                float rval = right.getJointPoseValue((BodyPartType)j);

                outPose.setJointPose((BodyPartType)j, lval - rval);
            }
            return outPose;
        }
        // No garbage operator
        public static void Subtract(ref RagdollPose result, ref RagdollPose left, ref RagdollPose right)
        {
            // Each joint is read from both inputs before it is written, so result may be the same
            // object as left or right.
            for (int j = 0; j < (int)BodyPartType.BP_SIZE; ++j)
            {
                float lval = left.getJointPoseValue((BodyPartType)j);
                float rval = right.getJointPoseValue((BodyPartType)j);

                result.setJointPose((BodyPartType)j, lval - rval);
            }
        }

        public static RagdollPose operator+ (RagdollPose left, RagdollPose right)
        {
            // As with subtraction, every mask of the result is reset to 1.
            RagdollPose outPose = new RagdollPose();
            for (int j = 0; j < (int)BodyPartType.BP_SIZE; ++j)
            {
                float lval = left.getJointPoseValue((BodyPartType)j);
                float rval = right.getJointPoseValue((BodyPartType)j);
                outPose.setJointPose((BodyPartType)j, lval + rval);
            }
            return outPose;
        }

        // ------------------------------------------------------------------ //
        // Methods

        public void setJointPose(BodyPartType part, float val, float mask)
        {
            _JointPoses[(int)part] = new JointPose(val, mask);
        }
        public void setJointPose(BodyPartType part, float val)
        {
            // The mask defaults to 1, which is full weight.
            _JointPoses[(int)part] = new JointPose(val, 1.0f);
        }
        public void getJointPose(BodyPartType part, out float val, out float mask)
        {
            val = _JointPoses[(int)part].Value;
            mask = _JointPoses[(int)part].Mask;
        }

        public float getJointPoseValue(BodyPartType part)
        {
            return _JointPoses[(int)part].Value;
        }

        public void setAllMasks(float val)
        {
            for (int j = 0; j < (int)BodyPartType.BP_SIZE; ++j)
            {
                _JointPoses[j].Mask = val;
            }
        }
        public void multAllMasks(float val)
        {
            for (int j = 0; j < (int)BodyPartType.BP_SIZE; ++j)
            {
                // Scales every mask; for example, 0.5 halves each joint's weight.
                _JointPoses[j].Mask *= val;
            }
        }

        public static void interpPose(ref RagdollPose poseA, ref RagdollPose poseB, float a, ref RagdollPose poseOut)
        {
            for (int j = 0; j < (int)BodyPartType.BP_SIZE; ++j)
            {
                float a_val, a_mask;
                poseA.getJointPose((BodyPartType)j, out a_val, out a_mask);
                float b_val, b_mask;
                poseB.getJointPose((BodyPartType)j, out b_val, out b_mask);

                // The interpolation factor is a times B's mask, so a = 0.5 with b_mask = 0.4 gives
                // 0.2, and b_mask = 0 gives a factor of 0. The output mask is the product of both
                // masks.
                poseOut.setJointPose((BodyPartType)j, MathHelpers.slerp(a_val, b_val, a * b_mask), a_mask * b_mask);
            }
        }

        public static void blendPose(ref RagdollPose poseA, ref RagdollPose poseB, ref RagdollPose poseOut)
        {
            for (int j = 0; j < (int)BodyPartType.BP_SIZE; ++j)
            {
                float a_val, a_mask;
                poseA.getJointPose((BodyPartType)j, out a_val, out a_mask);
                float b_val, b_mask;
                poseB.getJointPose((BodyPartType)j, out b_val, out b_mask);

                // Masks are normalised to sum to 1 unless their sum is at most 1e-3; in that case
                // total is 0 and both masks become 0. For example, a_mask 1 and b_mask 3 become
                // 0.25 and 0.75.
                float total = ((a_mask + b_mask) > 1e-3f) ? 1.0f / (a_mask + b_mask) : 0.0f;
                a_mask *= total;
                b_mask *= total;

                // After normalisation this test repeats the first one. The example gives a
                // weighted value of 0.25·a + 0.75·b and an output mask of 0.25 × 0.75 × 0.5 =
                // 0.09375. When both masks were near zero, the value is the plain mean and the
                // mask is 0.
                poseOut.setJointPose((BodyPartType)j, ((a_mask + b_mask) > 1e-3f) ?
                                                       a_val * a_mask + b_val * b_mask :
                                                       (a_val + b_val) * 0.5f,
                                                       a_mask * b_mask * 0.5f);
            }
        }

        public void debugPrint()
        {
            System.Console.WriteLine("-- RagdollPose --");
            for (int i = 0; i < (int)BodyPartType.BP_SIZE; ++i)
            {
                // Prints values only; masks are not shown.
                System.Console.WriteLine(((BodyPartType)i).ToString() + "  angle:" + _JointPoses[i].Value);
            }
            System.Console.WriteLine("-----------------");
        }

        // ------------------------------------------------------------------ //
        // Saving and loading

        public void save(string file)
        {
            XmlDocument dom = new XmlDocument();
            XmlElement domRagdollElem = dom.CreateElement("RagdollPose");

            // store joint data:
            for (int i = 0; i < (int)BodyPartType.BP_SIZE; ++i)
            {
                XmlElement elem = dom.CreateElement("JointPose");
                elem.SetAttribute("part", ((BodyPartType)i).ToString());
                // Invariant culture keeps '.' as the decimal separator on any machine locale,
                // matching the parse in load.
                elem.SetAttribute("value", _JointPoses[i].Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                elem.SetAttribute("mask", _JointPoses[i].Mask.ToString(System.Globalization.CultureInfo.InvariantCulture));

                domRagdollElem.AppendChild(elem);
            }

            dom.AppendChild(domRagdollElem);
            // XmlDocument.Save replaces any existing file at this path, and the loop above writes
            // an element for every body part.
            dom.Save(file);
        }

        public void load(string file)
        {
            XmlDocument dom = new XmlDocument();
            // With no resolver, DTDs and entities that the file references externally are not
            // fetched.
            dom.XmlResolver = null;
            dom.Load(file);
            XmlElement root = dom.DocumentElement;
            // If the root is missing or wrongly named, load(XmlElement) returns early and the pose
            // stays unchanged.
            load(root);
        }

        public void load(XmlElement root)
        {
            if (root == null)
                return;

            if (root.Name != "RagdollPose")
                return;

            foreach (XmlElement elem in root.ChildNodes)
            {
                // Only JointPose elements are read; a body part with no element keeps its previous
                // value and mask.
                if (elem.Name == "JointPose")
                {
                    BodyPartType part = Ragdoll.parseBodyPartType(elem.GetAttribute("part"));
                    // A value that is not a number makes float.Parse throw FormatException, after
                    // earlier joints in the file have already been stored.
                    float val = float.Parse(elem.GetAttribute("value"), System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    float mask = float.Parse(elem.GetAttribute("mask"), System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    _JointPoses[(int)part] = new JointPose(val, mask);
                }
            }
        }

        public RagdollPose Clone()
        {
            RagdollPose outPose = new RagdollPose();
            for (int j = 0; j < (int)BodyPartType.BP_SIZE; ++j)
            {
                // Copies both value and mask, unlike the operators, which reset masks to 1.
                outPose.setJointPose((BodyPartType)j, _JointPoses[j].Value, _JointPoses[j].Mask);
            }
            return outPose;
        }
    }
}
