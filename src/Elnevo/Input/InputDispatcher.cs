/*
 * Game component that polls one translator per player each frame and keeps each player's named
 * axis and button values. It broadcasts a message for every value a translator reports as changed.
 * Update walks the translators in ascending player order, creates a player's InputState the first
 * time it is needed, and lets the translator fill it through updateState. It then sends one
 * InputMessage per returned name on the input category. The getters read the stored states, and an
 * unknown player or a name never written reads as 0, false or null, so queries work before the
 * first update.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

using Elnevo.Messaging;

namespace Elnevo.Input
{
    public class InputDispatcher : GameComponent
    {
        public InputDispatcher( Game game ) : base( game ) { }

        /// <summary>
        /// Keyed by player index. Entries are added only in Update, once that player has a
        /// translator, and are never removed.
        /// </summary>
        private SortedList<int, InputState> _InputStates        = new SortedList<int, InputState>();

        /// <summary>
        /// At most one translator per player. SortedList makes Update iterate in ascending player
        /// order.
        /// </summary>
        private SortedList<int, InputTranslator> _Translators   = new SortedList<int, InputTranslator>();

        /// <summary>
        /// One named value's change for one player. It carries both the new and the previous value
        /// so receivers can tell a press from a release.
        /// </summary>
        public class InputMessage : Message
        {
            public InputMessage( int player, string name, float val, float oldVal ) : base( (int)MessageTypes.Input )
            {
                _Player     = player;
                _Name       = name;
                _Value      = val;
                _OldValue   = oldVal;
            }

            private int _Player     = 0;
            private string _Name    = "";
            private float _Value    = 0f;
            private float _OldValue = 0f;

            public int Player
            {
                get
                {
                    return _Player;
                }
            }

            public string Name
            {
                get
                {
                    return _Name;
                }
            }

            public float ValueFloat
            {
                get
                {
                    return _Value;
                }
            }

            public float OldValueFloat
            {
                get
                {
                    return _OldValue;
                }
            }

            /// <summary>
            /// Values at or above 0.5 count as pressed, so 0.5 is true and 0.49 is false.
            /// InputState uses the same threshold.
            /// </summary>
            public bool ValueBool
            {
                get
                {
                    return ( ValueFloat >= 0.5f );
                }
            }

            public bool OldValueBool
            {
                get
                {
                    return ( OldValueFloat >= 0.5f );
                }
            }
        }

        /// <summary>
        /// CurrentState holds this frame's values and LastState the previous frame's. Both are
        /// filled by the translator, and this class only reads them, treating a missing name as 0.
        /// </summary>
        public class InputState
        {
            public int Player                                   = 0;

            public Dictionary<string, float> CurrentState       = new Dictionary<string, float>();

            public Dictionary<string, float> LastState          = new Dictionary<string, float>();

            public InputState( int p )
            {
                Player = p;
            }

            public bool stateAsBoolCurrent( string name )
            {
                return ( CurrentState.ContainsKey( name ) && CurrentState[ name ] >= 0.5f );
            }

            public float stateAsFloatCurrent( string name )
            {
                if( CurrentState.ContainsKey( name ) )
                {
                    return CurrentState[ name ];
                }

                return 0f;
            }

            public bool stateAsBoolLast( string name )
            {
                return ( LastState.ContainsKey( name ) && LastState[ name ] >= 0.5f );
            }

            public float stateAsFloatLast( string name )
            {
                if( LastState.ContainsKey( name ) )
                {
                    return LastState[ name ];
                }

                return 0f;
            }
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update( gameTime );

            foreach( var translator in _Translators )
            {
                InputState state = null;

                if( _InputStates.ContainsKey( translator.Key ) )
                {
                    state = _InputStates[ translator.Key ];
                }
                else
                {
                    state = new InputState( translator.Key );
                    // Stored before updateState runs so the same object persists across frames and
                    // the getters can find it.
                    _InputStates[ translator.Key ] = state;
                }

                // The translator returns the names it changed. Each returned name must exist in
                // both CurrentState and LastState, because the message below indexes both
                // directly.
                List<string> updatedValues = translator.Value.updateState( gameTime, ref state );
                foreach( var updated in updatedValues )
                {

                    InputMessage im = new InputMessage( translator.Key, updated, state.CurrentState[ updated ], state.LastState[ updated ] );
                    
                
                    // One broadcast per changed name, sent under the input message category.
                    Elnevo.Messaging.BroadcastManager.messageTx( (int)MessageCategories.Input, im );
                }
            }
        }

        public void setTranslator( int player, InputTranslator t )
        {
            // Replaces any translator already set for that player. The player's existing
            // InputState is kept and reused.
            _Translators[ player ] = t;
        }

        public Vector2 getInputStateVector2Current( int player, string valX, string valY )
        {
            // Each axis falls back to 0 on its own, so an unknown player yields Vector2.Zero.
            return new Vector2( getInputStateFloatCurrent( player, valX ), getInputStateFloatCurrent( player, valY ) );
        }

        public float getInputStateFloatCurrent( int player, string name )
        {
            if( _InputStates.ContainsKey( player ) )
            {
                return _InputStates[ player ].stateAsFloatCurrent( name );
            }

            return 0f;
        }

        public bool getInputStateBoolCurrent( int player, string name )
        {
            return 
            ( 
                _InputStates.ContainsKey( player ) 
            &&  _InputStates[ player ].stateAsBoolCurrent( name )
            );
        }
       
        /// Last

        public Vector2 getInputStateVector2Last( int player, string valX, string valY )
        {
            // Reads LastState instead of CurrentState; compare with the current variant to see
            // what changed since the previous frame.
            return new Vector2( getInputStateFloatLast( player, valX ), getInputStateFloatLast( player, valY ) );
        }

        public float getInputStateFloatLast( int player, string name )
        {
            if( _InputStates.ContainsKey( player ) )
            {
                return _InputStates[ player ].stateAsFloatLast( name );
            }

            return 0f;
        }

        public bool getInputStateBoolLast( int player, string name )
        {
            return 
            ( 
                _InputStates.ContainsKey( player ) 
            &&  _InputStates[ player ].stateAsBoolLast( name )
            );
        }

        public InputState getInputStateCurrent( int player )
        {
            if( _InputStates.ContainsKey( player ) )
            {
                return _InputStates[ player ];
            }

            // Null until Update has run while a translator was set for this player.
            return null;
        }
    }

}
