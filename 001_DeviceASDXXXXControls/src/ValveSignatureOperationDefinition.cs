/*
 * Ties the valve signature operation and three image-saving operation definitions to
 * business-logic classes by overwriting Type with an assembly-qualified name after the base
 * constructor runs.
 */
using System;

using uDPI.Common;

namespace DeviceASDXXXX.Controls
{
    [Serializable]
    public class ValveSignatureOperationDefinition : OperationDefinition
    {
        public ValveSignatureOperationDefinition()
            : base()
        {
            this.Type = "DTMASDXXXX.BL.ValveSignatureOperation,DTMASDXXXX.BL";
        }
    }

    [Serializable]
    public class SaveImageOperationDefinition : OperationDefinition
    {
        public SaveImageOperationDefinition()
            : base()
        {
            this.Type = "DTMASDXXXX.BL.SaveImageOperation,DTMASDXXXX.BL";
        }
    }
    [Serializable]
    public class SavePSTImageOperationDefinition : OperationDefinition
    {
        public SavePSTImageOperationDefinition()
            : base()
        {
            this.Type = "DTMASDXXXX.BL.SavePSTImageOperation,DTMASDXXXX.BL";
        }
    }
    [Serializable]
    public class SaveTTImageOperationDefinition : OperationDefinition
    {
        public SaveTTImageOperationDefinition()
            : base()
        {
            // SaveTTImageOperationDefinition names SaveTraceTestImageOperation, so a search for
            // the class by the TT abbreviation will not find it.
            this.Type = "DTMASDXXXX.BL.SaveTraceTestImageOperation,DTMASDXXXX.BL";
        }
    }

    }
