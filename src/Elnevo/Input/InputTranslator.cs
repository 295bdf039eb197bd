/*
 * Base for per-player translators: the dispatcher calls updateState every frame and broadcasts
 * each name it returns.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;

namespace Elnevo.Input
{
    public abstract class InputTranslator
    {
        public InputTranslator( string configFile ) { }

        public virtual List<string> updateState( GameTime time, ref InputDispatcher.InputState state ) 
        {
            return null;
        }
    }
}
