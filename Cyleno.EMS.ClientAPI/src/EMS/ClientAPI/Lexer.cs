/*
 * Token kinds, expression node kinds and a parameterless bool delegate.
 */
using System;

namespace Cyleno.EMS.ClientAPI
{ 
    enum Tokens
    {
            None,
            Name,
            Numeric,
            Decimal,
            Float,
            BinaryConst,
            StringConst,
            ZeroOp,
            BinaryOp,      
            Unknown,
            /// <summary>
            /// Fixed at 10, which Unknown's successor would get anyway; a member added before EOS
            /// would also be 10.
            /// </summary>
            EOS=10
    }
    
    public enum NodeType
    {
        Binary,
        Id,
        Literal,
    }
        
   
    internal delegate bool Matches();
}
