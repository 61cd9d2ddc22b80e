/*
 * Defines operation definitions that each tie a configuration element to a business-logic
 * operation class by assigning an assembly-qualified type name to Type. Every constructor calls
 * the base constructor first and then overwrites Type, so the name given here replaces any value
 * the base sets. The strings name a type and an assembly, and none of these classes resolves or
 * creates that type.
 */
using System;
using uDPI.Common;

namespace DeviceASDXXXX.Controls
{
    /// <summary>
    /// Maps to PstTestOperation; if that class's name or namespace changes, this string must change
    /// with it, because nothing checks it at compile time.
    /// </summary>
    [Serializable]
    public class PstTestOperationDefinition : OperationDefinition
    {
        public PstTestOperationDefinition()
            : base()
        {            
            // The part before the comma is the full type name, and the part after it is the
            // assembly, here DTMASDXXXX.BL.
            this.Type = "DTMASDXXXX.BL.PstTestOperation,DTMASDXXXX.BL";
        }
    }

    [Serializable]
    public class SignatureTestOperationDefinition : OperationDefinition
    {
        public SignatureTestOperationDefinition()
            : base()
        {
            this.Type = "DTMASDXXXX.BL.SignatureTestOperation,DTMASDXXXX.BL";
        }
    }

    [Serializable]
    public class FullStrokeTestOperationDefinition : OperationDefinition
    {
        public FullStrokeTestOperationDefinition()
            : base()
        {
            this.Type = "DTMASDXXXX.BL.FullStrokeTestOperation,DTMASDXXXX.BL";
        }
    }

    [Serializable]
    public class NormalStepTestOperationDefinition : OperationDefinition
    {
        public NormalStepTestOperationDefinition()
            : base()
        {
            // From here on the strings have a space after the comma, unlike the three above; each
            // string is kept exactly as written.
            this.Type = "DTMASDXXXX.BL.NormalStepTestOperation, DTMASDXXXX.BL";
        }
    }

    [Serializable]
    public class LargeStepTestOperationDefinition : OperationDefinition
    {
        public LargeStepTestOperationDefinition()
            : base()
        {
            this.Type = "DTMASDXXXX.BL.LargeStepTestOperation, DTMASDXXXX.BL";
        }
    }

    [Serializable]
    public class SmallStepTestOperationDefinition : OperationDefinition
    {
        public SmallStepTestOperationDefinition()
            : base()
        {
            this.Type = "DTMASDXXXX.BL.SmallStepTestOperation, DTMASDXXXX.BL";
        }
    }

    [Serializable]
    public class TraceTestOperationDefinition : OperationDefinition
    {
        public TraceTestOperationDefinition()
            : base()
        {
            // The trace, leak and drive signal tests follow the same pattern, each naming a class
            // in the same assembly.
            this.Type = "DTMASDXXXX.BL.TraceTestOperation, DTMASDXXXX.BL";
        }
    }

    [Serializable]
    public class LeakTestOperationDefinition : OperationDefinition
    {
        public LeakTestOperationDefinition()
            : base()
        {
            this.Type = "DTMASDXXXX.BL.LeakTestOperation, DTMASDXXXX.BL";
        }
    }

    [Serializable]
    public class DriveSignalTestOperationDefinition : OperationDefinition
    {
        public DriveSignalTestOperationDefinition()
            : base()
        {
            this.Type = "DTMASDXXXX.BL.DriveSignalTestOperation, DTMASDXXXX.BL";
        }
    }

    [Serializable]
    public class UnitPresetOperationDefinition : OperationDefinition
    {
        public UnitPresetOperationDefinition()
            : base()
        {
            this.Type = "DTMASDXXXX.BL.UnitPresetOperation, DTMASDXXXX.BL";
        }
    }
    [Serializable]
    public class ResolutionTestOperationDefinition : OperationDefinition
    {
        public ResolutionTestOperationDefinition()
            : base()
        {
            this.Type = "DTMASDXXXX.BL.ResolutionTestOperation, DTMASDXXXX.BL";
        }
    }
    [Serializable]
    public class DebTestOperationDefinition : OperationDefinition
    {
        public DebTestOperationDefinition()
            : base()
        {
            this.Type = "DTMASDXXXX.BL.DebTestOperation, DTMASDXXXX.BL";
        }
    }
    [Serializable]
    public class PSTOperationDefinition : OperationDefinition
    {
        public PSTOperationDefinition()
            : base()
        {
            // PSTOperationDefinition maps to PSTStartOperation rather than to a class named after
            // itself, whereas PstTestOperationDefinition above maps to PstTestOperation.
            this.Type = "DTMASDXXXX.BL.PSTStartOperation, DTMASDXXXX.BL";
        }
    }
}
