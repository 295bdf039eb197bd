/*
 * Builds a rider ragdoll from an XML description: one Box2D box body per body part, linked by
 * motorised revolute joints in a tree rooted at the torso, plus an optional snowboard pinned under
 * both calves. Each update step drives every joint motor toward the shared goal pose and copies
 * the physics transforms onto per-part pixel sprites. During replay, recorded keyframes drive the
 * same sprites instead, and saveReplay and loadReplay stream those keyframes in binary.
 * Physics-dependent members need the parts physicalized. reset and destroyPhysics tear the bodies
 * down, and Box2D also removes the joints attached to them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;

using Box2DX.Common;
using Box2DX.Collision;
using Box2DX.Dynamics;

using Elnevo.Scene;
using Elnevo.Graphics;
using Elnevo.Physics;
using Elnevo.Utilities;

namespace Snowboarder
{
    /// <summary>
    /// A scene node whose own position follows the torso body part, and whose Rotation reads the
    /// torso angle directly.
    /// </summary>
    internal class Ragdoll: SceneNode2D, Recordable
    {
        /// <summary>
        /// The order matters here. Parts and their joint lists come from the XML first. The static
        /// base pose is built next, because physicalize reads it to angle each child. Bodies are
        /// created after that, and only then the sprites, which take each part's FullSize.
        /// withSnowboard decides whether the board body, its bindings and its textures exist at
        /// all.
        /// </summary>
        public Ragdoll( Microsoft.Xna.Framework.Game game, SceneNode2D parent, SceneView2D view,
            ContentManager content, World world, Vector2 pos, float angle,
            RagdollSpriteDescription spriteDesc, string faceSprite,
            bool withSnowboard )
            : base( parent, view, pos, angle )
        {
            _Game = game;
            _BuildSnowboard = withSnowboard;

            // The XML file name comes from the sprite description, so each sprite set picks its
            // own ragdoll proportions.
            string xmlPath = FileFinder.getFullPathTo( "Content/Ragdoll/" + spriteDesc.RagdollFile );
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.Load( xmlPath );
			XmlElement root = xmlDoc.DocumentElement;
			// A missing or wrongly named root returns from the constructor before any body part,
			// body or sprite is made.
			if ( root == null )
				return;
			if ( root.Name != "Ragdoll" )
				return;
            
            // Each entry is the attachment point on the parent for the part at that index, in
            // units of the parent's half size. For example, (0, -0.9) sits 90% of the way from the
            // parent's centre to its lower end. The torso's entry is never used, since the torso
            // has no parent.
            Vector2[] kJointOffsets =
            {
                new Vector2( 0.0f, -0.9f ), //leftfemuroffset
                new Vector2( 0.0f, -0.9f ), //rightfemuroffset
                new Vector2( 0.65f, -0.65f ), //leftcalfoffset
                new Vector2( -0.65f, -0.65f ), //rightcalfoffset
                new Vector2( 0.0f, -0.8f ), //pelvis offset
                new Vector2( 0.85f, 0.78f ), //left arm
                new Vector2( -0.85f, 0.78f ), //right arm
                new Vector2( 0.0f, 0.0f ),
                new Vector2( 0.0f, -0.9f ), //left forearm
                new Vector2( 0.0f, -0.9f ), //right forearm
                new Vector2( 0.0f, 1.0f ) //head offset
            };            

            // myJointOffset is read before any part is built, because a parent adds its joints
            // before a later part (a forearm, the head) is reached in the loop below.
            foreach ( XmlElement el in root.SelectNodes( "*" ) )
            {
                // Unknown element names map to BP_NONE and are skipped, which also keeps the array
                // index in range.
                BodyPartType type = parseBodyPartType( el.Name );
                if ( type != BodyPartType.BP_NONE && el.HasAttribute( "myJointOffset" ) )
                    kJointOffsets[(int)type] = XmlValueParser.parseVector2( el, "myJointOffset" );
            }

            // Parts are created in enum order. Joints store only types, so a parent may name a
            // child that has not been created yet.
            for ( int bodyPartIndex = 0; bodyPartIndex < (int)BodyPartType.BP_SIZE; ++bodyPartIndex )
            {
                BodyPart bp = new BodyPart( this );
                               
                // These defaults are used when no XML element names this part. The speed and
                // strength defaults match BodyPart's own field defaults.
                Vector2 size = new Vector2( 1.0f, 1.0f );
                float density = 1.0f;
                float jointSpeed = 0.5f;
                float jointPower = 8.0f;
                float parentJointOffset = -1.0f;

                // Every element is scanned, and if two share a part name the later one wins.
                // Unlike myJointOffset, size, density, jointSpeed and jointStrength are read
                // without a HasAttribute check.
                foreach ( XmlElement el in root.SelectNodes( "*" ) )
                {
                    if ( (int)parseBodyPartType( el.Name ) != bodyPartIndex )
                        continue;

                    size = XmlValueParser.parseVector2( el, "size" );
                    density = XmlValueParser.parseFloat( el, "density" );
                    jointSpeed = XmlValueParser.parseFloat( el, "jointSpeed" );
                    jointPower = XmlValueParser.parseFloat( el, "jointStrength" );

                    // parentJointOffset is optional. The -1 sentinel and the > 0 test below keep
                    // BodyPart's default of 0.9 when the value is absent, zero or negative.
                    if ( el.HasAttribute( "parentJointOffset" ) )
                        parentJointOffset = XmlValueParser.parseFloat( el, "parentJointOffset" );

                }

                bp.init( (BodyPartType)bodyPartIndex, size, density, jointSpeed, jointPower );
                if ( parentJointOffset > 0.0f )
                    bp.ParentJointOffset = parentJointOffset;
                // Each part is stored at its enum index, which every other lookup in this class
                // relies on.
                _BodyParts[bodyPartIndex] = bp;

                // Wires the fixed skeleton tree: the torso connects to the head, both arms and the
                // pelvis; the pelvis to both femurs; each femur to its calf; each arm to its
                // forearm. Forearms and the head get no joints and are leaves.
                switch ( (BodyPartType)bodyPartIndex )
                {
                    case BodyPartType.BP_CALF_L:
                        // A calf's only joint points at BP_NONE, so it is not followed when bodies
                        // are built. Its offset (0, -1), the bottom end in half-size units, is
                        // where physicalize and buildSnowboard put the binding.
                        bp.addJoint( new Vector2( 0.0f, -1.0f ), BodyPartType.BP_NONE );
                        break;
                    case BodyPartType.BP_CALF_R:
                        bp.addJoint( new Vector2( 0.0f, -1.0f ), BodyPartType.BP_NONE );
                        break;
                    case BodyPartType.BP_FEMUR_L:
                        // The offset is taken from the child's slot, so a calf's myJointOffset
                        // moves where it hangs from the femur.
                        bp.addJoint( kJointOffsets[(int)BodyPartType.BP_CALF_L], BodyPartType.BP_CALF_L );
                        break;

                    case BodyPartType.BP_FEMUR_R:
                        bp.addJoint( kJointOffsets[(int)BodyPartType.BP_CALF_R], BodyPartType.BP_CALF_R );
                        break;

                    case BodyPartType.BP_PELVIS:
                        bp.addJoint( kJointOffsets[(int)BodyPartType.BP_FEMUR_L], BodyPartType.BP_FEMUR_L );
                        bp.addJoint( kJointOffsets[(int)BodyPartType.BP_FEMUR_R], BodyPartType.BP_FEMUR_R );
                        break;

                    case BodyPartType.BP_ARM_L:
                        bp.addJoint( kJointOffsets[(int)BodyPartType.BP_FOREARM_L], BodyPartType.BP_FOREARM_L );
                        break;

                    case BodyPartType.BP_ARM_R:
                        bp.addJoint( kJointOffsets[(int)BodyPartType.BP_FOREARM_R], BodyPartType.BP_FOREARM_R );
                        break;

                    // Joint order sets the build order in physicalizeBodyPartAndChildren: head,
                    // then arms, then pelvis and legs.
                    case BodyPartType.BP_BODY:
                        bp.addJoint( kJointOffsets[(int)BodyPartType.BP_HEAD], BodyPartType.BP_HEAD );
                        bp.addJoint( kJointOffsets[(int)BodyPartType.BP_ARM_L], BodyPartType.BP_ARM_L );
                        bp.addJoint( kJointOffsets[(int)BodyPartType.BP_ARM_R], BodyPartType.BP_ARM_R );
                        bp.addJoint( kJointOffsets[(int)BodyPartType.BP_PELVIS], BodyPartType.BP_PELVIS );
                        break;
                }
            }

            // _BasePose is static, so only the first ragdoll built in the process creates it.
            // Every later instance reuses it, along with the goal pose it set.
            if ( _BasePose == null )
                buildBasePose();

            // This must follow the joint wiring and the base pose, since placing each child reads
            // both.
            physicalize( world, pos, angle );
			
			// One effect and one diffuse/depth texture pair are shared by all body-part sprites;
			// each part picks its own rectangles from the description.
			_SpriteEffect = content.Load<Effect>( "Effects/DotParticles" );

			Texture2D tex = content.Load<Texture2D>( spriteDesc.diffuseTex );
			Texture2D depth = content.Load<Texture2D>( spriteDesc.depthTex );
			
			//body parts
			foreach ( KeyValuePair<BodyPartType, RagdollSpriteDescription.SpriteTexture> desc in spriteDesc.BodyPartSprites )
            {
				// Body parts missing from BodyPartSprites get no sprite in this loop.
				if ( desc.Key == BodyPartType.BP_HEAD )
					continue; //Head is different
				
                // Sprites are created under this node's parent, not under the ragdoll. update then
                // places them in world terms from the physics bodies.
                PixelSpriteNode sprite = new PixelSpriteNode( Parent, _View,
                                           Vector2.Zero, Vector3.Zero,
                                           tex, depth,
                                           desc.Value.diffuseRect, desc.Value.specRect,
                                           _SpriteEffect, _BodyParts[(int)desc.Key].FullSize, spriteDesc.depth,
                                           game.GraphicsDevice.Viewport.Height );
                _BodySprites[(int)desc.Key] = sprite;
            }
			
			//head
            {
                // The head is built from its own sprite asset, named by faceSprite, rather than
                // from the shared atlas, and is sized to the head body part.
                PixelSpriteNode faceSpr = new PixelSpriteNode( Parent, _View, content, faceSprite,
                                               Vector2.Zero, Vector3.Zero, _BodyParts[(int)BodyPartType.BP_HEAD].FullSize,
                                               game.GraphicsDevice.Viewport.Height );
				_BodySprites[(int)BodyPartType.BP_HEAD] = faceSpr;
            }
			
			//Snowboard
			if ( _BuildSnowboard )
			{
                // The board's pixels are copied into arrays kept for setBoardHSV, which rebuilds
                // the texture from these originals on each call.
                Texture2D board = content.Load<Texture2D>( "Textures/snowboard" );
                _BoardTextureBase = new Color[board.Width * board.Height];
                board.GetData<Color>( _BoardTextureBase );
                _BoardSpriteWidth = board.Width;
                _BoardSpriteHeight = board.Height;

                // setBoardHSV reads the mask pixel by pixel alongside the base, so the mask needs
                // at least as many pixels as the board texture.
                Texture2D boardMask = content.Load<Texture2D>( "Textures/snowboard_mask" );
                _BoardTextureMask = new Color[boardMask.Width * boardMask.Height];
                boardMask.GetData<Color>( _BoardTextureMask );

                Texture2D boardSpec = content.Load<Texture2D>( "Textures/snowboard_h" );
				// The board sprite's size is given here directly rather than taken from the
				// snowboard's physics size.
				_BoardSprite = new PixelSpriteNode( Parent, _View, Vector2.Zero, Vector3.Zero,
				                                    board, boardSpec,	// diffuse, depth 
				                                    new Rectangle( 0, 0, 48, 8 ), new Rectangle( 0, 8, 48, 8 ),
				                                    _SpriteEffect, new Vector2( 1.9f, 0.25f ), 0.3f,
				                                    game.GraphicsDevice.Viewport.Height );
			}
        }

        /// <summary>
        /// Runs once per step, with time as the step length; BodyPart.update divides by it, so it
        /// must be positive. Each part's motor is retargeted to the shared _CurrentPose, scaled by
        /// JointStrengthFactor, and its sprite copies the body's position and angle.
        /// </summary>
        public void update( float time )
        {
            for ( int bodyPartIndex = 0; bodyPartIndex < (int)BodyPartType.BP_SIZE; ++bodyPartIndex )
            {
                _BodyParts[bodyPartIndex].update( time, _CurrentPose, _JointStrengthFactor );
                _BodySprites[bodyPartIndex].Position = Box2DHelpers.Vec2ToVector2( _BodyParts[bodyPartIndex].PhysicsBody.GetPosition() );
                _BodySprites[bodyPartIndex].Rotation = _BodyParts[bodyPartIndex].PhysicsBody.GetAngle();

                // The torso sprite's transform becomes this node's own.
                if ( bodyPartIndex == (int)BodyPartType.BP_BODY )
                {
                    _Position = _BodySprites[bodyPartIndex].Position;
                    _Rotation = _BodySprites[bodyPartIndex].Rotation;
                }
            }

            // The board sprite exists only when the board was built, so this guard also covers
            // _Snowboard.
            if ( _BoardSprite != null )
            {
                _BoardSprite.Position = Box2DHelpers.Vec2ToVector2( _Snowboard.PhysicsBody.GetPosition() );
                _BoardSprite.Rotation = _Snowboard.PhysicsBody.GetAngle();
            }

            if ( _Snowboard != null )
                _Snowboard.setFriction();
        }

        /// <summary>
        /// Zeroing the binding motors' torque lets the board turn freely on its bindings within
        /// their ±90° limits, while the joints still hold the feet to the board. Both bindings
        /// exist only when a snowboard was built.
        /// </summary>
        public void crash()
        {
            _SnowboardBindingLeft.SetMaxMotorTorque( 0.0f );
            _SnowboardBindingRight.SetMaxMotorTorque( 0.0f );
        }

        /// <summary>
        /// Draws every body part sprite in enum order, then the board.
        /// </summary>
        public void drawNow( GraphicsDevice gd, GameTime gt, BasicEffect be, AABB2 camAABB, string techniqueName, float viewportHeight )
        {
            for ( int bodyPartIndex = 0; bodyPartIndex < (int)BodyPartType.BP_SIZE; ++bodyPartIndex )
            {
                _BodySprites[bodyPartIndex].drawNow( gd, gt, be, camAABB, techniqueName, viewportHeight );
            }

            if ( _BoardSprite != null )
                _BoardSprite.drawNow( gd, gt, be, camAABB, techniqueName, viewportHeight );
        }

        /// <summary>
        /// The torso's velocity stands for the whole ragdoll. It returns zero once the bodies are
        /// torn down.
        /// </summary>
        public Vector2 Velocity
        {
            get
            {
                Body bodyPart = _BodyParts[(int)BodyPartType.BP_BODY].PhysicsBody;
                if ( bodyPart != null )
                {
                    return Box2DHelpers.Vec2ToVector2( bodyPart.GetLinearVelocity() );
                }
                return Vector2.Zero;
            }
        }
    

		/// <summary>
		/// Overrides the node rotation with the live torso angle in radians, so it reads the
		/// physics body even between update calls. It returns zero when there is no body.
		/// </summary>
		public override float Rotation
        {
            get
            {
                Body bodyPart = _BodyParts[(int)BodyPartType.BP_BODY].PhysicsBody;
                if ( bodyPart != null )
                {
                    return bodyPart.GetAngle();
                }
                return 0.0f;
            }
        }
    
        /// <summary>
        /// Angular velocity of the torso in radians per second, or zero when there is no body.
        /// </summary>
        public float Omega
        {
            get
            {
                Body bodyPart = _BodyParts[(int)BodyPartType.BP_BODY].PhysicsBody;
                if ( bodyPart != null )
                {
                    return bodyPart.GetAngularVelocity();
                }
                return 0.0f;
            }
        }

        /// <summary>
        /// Rebuilds the inherited _AABB from every part's physics bounds, moving each into the
        /// node's local frame by subtracting Position, then returns the base getter. For example,
        /// with Position (10, 5), a part spanning (9, 4) to (11, 7) adds (-1, -1) to (1, 2).
        /// </summary>
        public override AABB2 LocalAABB
        {
            get
            {
                Vector2 pos = Position;
                //Box2D alters physically bound sprite transforms, maintain local positions managed by Box2D
                _AABB.clear();
                for ( int bodyPartIndex = 0; bodyPartIndex < (int)BodyPartType.BP_SIZE; ++bodyPartIndex )
                {
                    AABB2 worldAABB = _BodyParts[bodyPartIndex].WorldAABB;
                    worldAABB.Min = worldAABB.Min - pos;
                    worldAABB.Max = worldAABB.Max - pos;
                    _AABB.expandToInclude( worldAABB );
                }
                return base.LocalAABB;
            }
        }

        /// <summary>
        /// The shared static base pose, in degrees; child bodies are angled by it at build time.
        /// </summary>
        public RagdollPose BasePose
        {
            get
            {
                return _BasePose;
            }
        }

        /// <summary>
        /// A global scale applied to every joint motor's max torque on the next update. At 0 the
        /// motors get no torque; at 1 they have full strength.
        /// </summary>
        public float JointStrengthFactor
        {
            get
            {
                return _JointStrengthFactor;
            }
            set
            {
                _JointStrengthFactor = value;
            }
        }

        /// <summary>
        /// Removes the part bodies (Box2D also removes the joints and bindings on them) and
        /// disposes the board body.
        /// </summary>
        public void destroyPhysics()
        {
            unPhysicalize();
            if ( _Snowboard != null )
                _Snowboard.PhysicsBody.Dispose();
        }

        /// <summary>
        /// Applies the same world-space force at each part's centre, so it adds no torque. The
        /// total push is the force times the number of parts that have bodies.
        /// </summary>
        public void addForce( Vector2 force )
        {
            for ( int bodyPartIndex = 0; bodyPartIndex < (int)BodyPartType.BP_SIZE; ++bodyPartIndex )
            {
                BodyPart bodyPart = _BodyParts[bodyPartIndex];
                Body body = bodyPart.PhysicsBody;
                if ( body != null )
                {
                    body.ApplyForce( Box2DHelpers.Vector2ToVec2( force ), body.GetPosition() );
                }
            }
        }

        /// <summary>
        /// Builds the body tree from the torso and creates the board on the first call only. On
        /// every call it then moves the board under the calves and pins it there with two bindings.
        /// </summary>
        private void physicalize( World physicsWorld, Vector2 pos, float angle )
        {
            physicalizeBodyPartAndChildren( BodyPartType.BP_BODY, physicsWorld, pos, angle );

            if ( _Snowboard == null && _BuildSnowboard )
                buildSnowboard( physicsWorld );

            if ( _Snowboard != null )
            {
                // Each binding point is the calf's first joint offset (the (0, -1) bottom end),
                // scaled by half the calf size, rotated by the calf angle and added to its centre.
                // For example, for a calf at (1, 2) with angle 0 and size (0.2, 0.8): (0, -1) ×
                // (0.1, 0.4) = (0, -0.4), so the binding sits at (1, 1.6).
                Vector2 offsetLeft = Vector2.Zero;
                Vector2 offsetRight = Vector2.Zero;
                BodyPartType partType = BodyPartType.BP_NONE;
                BodyPart bpLeft = _BodyParts[(int)BodyPartType.BP_CALF_L];
                BodyPart bpRight = _BodyParts[(int)BodyPartType.BP_CALF_R];
                bpLeft.getJointAt( 0, ref offsetLeft, ref partType );
                bpRight.getJointAt( 0, ref offsetRight, ref partType );
                
				Vector2 leftPos = Box2DHelpers.Vec2ToVector2( bpLeft.PhysicsBody.GetPosition() );
				float leftAngle = bpLeft.PhysicsBody.GetAngle();
                offsetLeft = MathHelpers.rotateVector( offsetLeft * (bpLeft.FullSize * 0.5f), leftAngle );
                offsetLeft = leftPos + offsetLeft;

                Vector2 rightPos = Box2DHelpers.Vec2ToVector2( bpRight.PhysicsBody.GetPosition() );
                float rightAngle = bpRight.PhysicsBody.GetAngle();
                offsetRight = MathHelpers.rotateVector( offsetRight * (bpRight.FullSize * 0.5f), rightAngle );
                offsetRight = rightPos + offsetRight;

                // The board is centred between the two binding points and 0.08 below them, set
                // level and at rest, so a reset board starts still.
                Vector2 spawnPos = (offsetLeft + offsetRight) * 0.5f;
                spawnPos.Y -= 0.08f;
				_Snowboard.PhysicsBody.SetXForm( Box2DHelpers.Vector2ToVec2( spawnPos ), 0.0f );
                _Snowboard.PhysicsBody.SetLinearVelocity( Vec2.Zero );
                _Snowboard.PhysicsBody.SetAngularVelocity( 0.0f );

                // Bindings are created only when null. unPhysicalize clears both references, so
                // each reset makes new bindings against the new calf bodies.
                if ( _SnowboardBindingLeft == null )
                {
                    // Initialize anchors the joint at the calf bottom in world space. The limit
                    // lets the board turn at most a quarter turn either way from its angle at
                    // creation. The zero-speed motor with max torque 2 resists turning up to that
                    // torque.
                    RevoluteJointDef rjDef = new RevoluteJointDef();
                    rjDef.Initialize( _BodyParts[(int)BodyPartType.BP_CALF_L].PhysicsBody, _Snowboard.PhysicsBody,
                                        Box2DHelpers.Vector2ToVec2( offsetLeft ) );
                    rjDef.EnableLimit = true;
                    rjDef.LowerAngle = MathHelper.ToRadians( -90.0f );
                    rjDef.UpperAngle = MathHelper.ToRadians( 90.0f );

                    rjDef.EnableMotor = true;
                    rjDef.MotorSpeed = 0.0f;
                    rjDef.MaxMotorTorque = 2.0f;
                    _SnowboardBindingLeft = physicsWorld.CreateJoint( rjDef ) as RevoluteJoint;
                }

                if ( _SnowboardBindingRight == null )
                {
                    // Same as the left binding, but on the right calf.
                    RevoluteJointDef rjDef = new RevoluteJointDef();
                    rjDef.Initialize( _BodyParts[(int)BodyPartType.BP_CALF_R].PhysicsBody, _Snowboard.PhysicsBody,
                                        Box2DHelpers.Vector2ToVec2( offsetRight ) );
                    rjDef.EnableLimit = true;
                    rjDef.LowerAngle = MathHelper.ToRadians( -90.0f );
                    rjDef.UpperAngle = MathHelper.ToRadians( 90.0f );

                    rjDef.EnableMotor = true;
                    rjDef.MotorSpeed = 0.0f;
                    rjDef.MaxMotorTorque = 2.0f;
                    _SnowboardBindingRight = physicsWorld.CreateJoint( rjDef ) as RevoluteJoint;
                }
            }
        }

        /// <summary>
        /// Places a new board 0.5 below the midpoint of the two calf bottoms, using the same point
        /// computation as physicalize. physicalize moves it to 0.08 below straight afterwards.
        /// </summary>
        private void buildSnowboard( World world )
        {
            Vector2 offsetLeft = Vector2.Zero;
            Vector2 offsetRight = Vector2.Zero;
            BodyPartType partType = BodyPartType.BP_NONE;
            BodyPart bpLeft = _BodyParts[(int)BodyPartType.BP_CALF_L];
            BodyPart bpRight = _BodyParts[(int)BodyPartType.BP_CALF_R];
            bpLeft.getJointAt( 0, ref offsetLeft, ref partType );
            bpRight.getJointAt( 0, ref offsetRight, ref partType );

            Vector2 leftPos = Box2DHelpers.Vec2ToVector2( bpLeft.PhysicsBody.GetPosition() );
            float leftAngle = bpLeft.PhysicsBody.GetAngle();
            offsetLeft = MathHelpers.rotateVector( offsetLeft * (bpLeft.FullSize * 0.5f), leftAngle );
            offsetLeft = leftPos + offsetLeft;

            Vector2 rightPos = Box2DHelpers.Vec2ToVector2( bpRight.PhysicsBody.GetPosition() );
            float rightAngle = bpRight.PhysicsBody.GetAngle();
            offsetRight = MathHelpers.rotateVector( offsetRight * (bpRight.FullSize * 0.5f), rightAngle );
            offsetRight = rightPos + offsetRight;

            Vector2 offset = (offsetLeft + offsetRight) * 0.5f;
			offset.Y -= 0.5f;
            _Snowboard = new Snowboard( world, offset, 1.3f, 0.15f, 1.0f );
        }

        /// <summary>
        /// Destroys every part body. Clearing the binding references tells physicalize to make new
        /// bindings; the board body is kept.
        /// </summary>
        private void unPhysicalize()
        {
            for ( int bodyPartIndex = 0; bodyPartIndex < (int)BodyPartType.BP_SIZE; ++bodyPartIndex )
            {
                _BodyParts[bodyPartIndex].unPhysicalize();
            }
            _SnowboardBindingLeft = null;
            _SnowboardBindingRight = null;
        }

        /// <summary>
        /// Tears down and rebuilds all part bodies at pos and angle, so any motion is lost. The
        /// board is reused and repositioned.
        /// </summary>
        public void reset( World w, Vector2 pos, float angle )
        {
            unPhysicalize();
            physicalize( w, pos, angle );
        }

        /// <summary>
        /// Teleports only the torso; the other parts keep their positions until the joints pull
        /// them after it.
        /// </summary>
        public void setBodyPosAngle( Vector2 pos, float angle )
        {
            _BodyParts[(int)BodyPartType.BP_BODY].PhysicsBody.SetXForm( Box2DHelpers.Vector2ToVec2( pos ), angle );
        }

        /// <summary>
        /// Sets only the torso's velocities; the other parts are left unchanged.
        /// </summary>
        public void setBodyVelOmega( Vector2 vel, float omega )
        {
            _BodyParts[(int)BodyPartType.BP_BODY].PhysicsBody.SetLinearVelocity( Box2DHelpers.Vector2ToVec2( vel ) );
            _BodyParts[(int)BodyPartType.BP_BODY].PhysicsBody.SetAngularVelocity( omega );
        }		
		
		/// <summary>
		/// A zero mass makes Box2D treat the board body as static, so it stays put. Meanwhile all
		/// joint motors are slowed to a fifth of their speed.
		/// </summary>
		public void immobilizeSnowboard()
		{
			if ( _Snowboard != null )
			{
				MassData md = new MassData();
				md.Mass = 0.0f;
				_Snowboard.PhysicsBody.SetMass( md );
			}
            foreach ( BodyPart bp in _BodyParts )
                bp.MotorSlopiness = 0.2f;
		}

        /// <summary>
        /// Restores the board's mass from its shapes, making it dynamic again, and returns the
        /// motors to full speed.
        /// </summary>
        public void mobilizeSnowboard()
        {
            if ( _Snowboard != null )
            {
                _Snowboard.PhysicsBody.SetMassFromShapes();
            }
            foreach ( BodyPart bp in _BodyParts )
                bp.MotorSlopiness = 1.0f;
        }

		/// <summary>
		/// Detaches all sprites from their parents and drops them. After this, update, drawNow,
		/// setPlaybackTime and pixelSpriteFor can no longer be used, since they index _BodySprites.
		/// </summary>
		public void removeSprites()
		{
			foreach ( PixelSpriteNode sprite in _BodySprites )
			{
				sprite.Parent.removeChild( sprite );
			}
			_BodySprites = null;
			if ( _BoardSprite != null )
			{
				_BoardSprite.Parent.removeChild( _BoardSprite );
				_BoardSprite = null;
			}
		}
		
        public BodyPart getBodyPart( BodyPartType type )
        {
            return _BodyParts[(int)type];
        }

        public PixelSpriteNode pixelSpriteFor( BodyPartType b )
        {
            return _BodySprites[(int)b];
        }
        public PixelSpriteNode BoardSprite
        {
            get
            {
                return _BoardSprite;
            }
        }

        /// <summary>
        /// Builds a fresh board texture from the untouched base pixels. Where the mask pixel's RGB
        /// is exactly white, the colour's hue, saturation and value are offset by h, s and v; other
        /// pixels are copied as they are. Because the base never changes, offsets do not
        /// accumulate: two calls with h = 0.1 give the same result as one. The board must have been
        /// built.
        /// </summary>
        public void setBoardHSV( float h, float s, float v )
        {
            Color[] newTexture = new Color[_BoardTextureBase.Length];
            for ( int i = 0; i < _BoardTextureBase.Length; i++ )
            {
                Color m = _BoardTextureMask[i];
                // ToVector3 drops alpha, so a white mask pixel counts whatever its alpha.
                if ( m.ToVector3() == Color.White.ToVector3() )
                {
                    Color c = _BoardTextureBase[i];
                    float curH;
                    float curS;
                    float curV;
                    c.getHSV( out curH, out curS, out curV );
                    newTexture[i] = ColorExtensions.fromHSV( curH + h, curS + s, curV + v );
                }
                else
                    newTexture[i] = _BoardTextureBase[i];
            }

            // A new texture is made on every call and replaces the board sprite's texture.
            Texture2D t = new Texture2D( _Game.GraphicsDevice, _BoardSpriteWidth, _BoardSpriteHeight );
            t.SetData<Color>( newTexture );

            _BoardSprite.SpriteTexture = t;
        }

        /// <summary>
        /// Stores the goal in the shared static _CurrentPose as joint values relative to _BasePose,
        /// because joint angles read zero in the base pose the bodies were built in. As a result,
        /// every ragdoll follows the last goal set on any of them.
        /// </summary>
        public void setGoalPose( RagdollPose pose )
        {
            RagdollPose.Subtract( ref _CurrentPose, ref pose, ref _BasePose );
        }

        /// <summary>
        /// Returns the mean of |(pose value − (base value + current joint angle in degrees)) ×
        /// mask| over every part with a parent joint, excluding the torso. For example, pose 60,
        /// mask 0.5, base 20 and joint at 30° give |10 × 0.5| = 5. With no parent joints the count
        /// is zero, and the float division yields NaN.
        /// </summary>
        public float poseCompare( ref RagdollPose pose )
        {
            float deviationAccumulator = 0.0f;
            int jointCount = 0;
            for ( int i = 0; i < (int)BodyPartType.BP_SIZE; ++i )
            {
                BodyPartType bpt = (BodyPartType)i;
                if ( bpt == BodyPartType.BP_BODY || _BodyParts[i].PhysicsParentJoint == null )
                    continue;
                float val, mask;
                pose.getJointPose( bpt, out val, out mask );
                // Base value plus joint angle gives the part's absolute pose value in the pose's
                // own terms, since joint angles are relative to the base pose.
                val -= (_BasePose.getJointPoseValue( bpt ) + MathHelper.ToDegrees( _BodyParts[(int)bpt].PhysicsParentJoint.JointAngle ));
                float dev = Math.Abs( val * mask );
                deviationAccumulator += dev;
                ++jointCount;
            }
            return deviationAccumulator / jointCount;
        }

        /// <summary>
        /// Matches the exact, case-sensitive element names used in the ragdoll XML; anything else
        /// returns BP_NONE.
        /// </summary>
        public static BodyPartType parseBodyPartType( string s )
        {
            switch ( s )
            {
                case "BP_CALF_L":
                    return BodyPartType.BP_CALF_L;
                case "BP_CALF_R":
                    return BodyPartType.BP_CALF_R;
                case "BP_FEMUR_L":
                    return BodyPartType.BP_FEMUR_L;
                case "BP_FEMUR_R":
                    return BodyPartType.BP_FEMUR_R;
                case "BP_HEAD":
                    return BodyPartType.BP_HEAD;
                case "BP_PELVIS":
                    return BodyPartType.BP_PELVIS;
                case "BP_BODY":
                    return BodyPartType.BP_BODY;
                case "BP_ARM_L":
                    return BodyPartType.BP_ARM_L;
                case "BP_ARM_R":
                    return BodyPartType.BP_ARM_R;
                case "BP_FOREARM_L":
                    return BodyPartType.BP_FOREARM_L;
                case "BP_FOREARM_R":
                    return BodyPartType.BP_FOREARM_R;
                default:
                    return BodyPartType.BP_NONE;
            }
        }


		/// <summary>
		/// One part's recorded world position and angle.
		/// </summary>
		struct BasicTransform
        {
            public Vector2 pos;
            public float angle;
        }

        /// <summary>
        /// A snapshot of all transforms at one recorded time. The board slot stays at zero when
        /// there is no board.
        /// </summary>
        class RagdollKeyframe
        {
            public BasicTransform[] Transforms = new BasicTransform[(int)BodyPartType.BP_SIZE + 1];
        }

        /// <summary>
        /// Records the live physics transforms under currentTime; a second keyframe at the same
        /// time replaces the first. All part bodies must exist.
        /// </summary>
        public void addKeyframe( float currentTime, bool forced )
        {
            RagdollKeyframe rk = new RagdollKeyframe();
            foreach ( BodyPart bp in _BodyParts )
            {
                rk.Transforms[(int)bp.BodyPartType].angle = bp.PhysicsBody.GetAngle();
                rk.Transforms[(int)bp.BodyPartType].pos = Box2DHelpers.Vec2ToVector2(
                    bp.PhysicsBody.GetPosition() );
            }
			
			if ( _Snowboard != null )
			{
				rk.Transforms[(int)BodyPartType.BP_SIZE].pos = Box2DHelpers.Vec2ToVector2(
					_Snowboard.PhysicsBody.GetPosition() );
				rk.Transforms[(int)BodyPartType.BP_SIZE].angle = _Snowboard.PhysicsBody.GetAngle();
			}
			
			_Keyframes[currentTime] = rk;
        }

        public void clearKeyframes()
        {
            _Keyframes.Clear();
        }

        /// <summary>
        /// Finds the keyframes on either side of time and interpolates the sprite transforms
        /// between them; the list must hold at least one keyframe. Both enumerators walk the same
        /// sorted keys, with earlier one step behind later. For example, with keys 0, 1, 2 and time
        /// 1.5, earlier stops at 1 and later at 2, giving delta = 0.5.
        /// </summary>
        public void setPlaybackTime( float time )
        {
            IEnumerator<KeyValuePair<float, RagdollKeyframe>> earlier = _Keyframes.GetEnumerator();
            IEnumerator<KeyValuePair<float, RagdollKeyframe>> later = _Keyframes.GetEnumerator();
            float kEarlier = -1.0f;
            float kLater = -1.0f;
            // earlier advances only while time is strictly past later's key. So a time equal to a
            // key lands on it with delta 1: at time 1, earlier is 0 and later is 1.
            while ( later.MoveNext() )
            {
                if ( time > later.Current.Key )
                {
                    earlier.MoveNext();
                    kEarlier = earlier.Current.Key;
                }
                else
                {
                    kLater = later.Current.Key;
                    break;
                }
            }

            // A time at or before the first key leaves earlier unmoved, so it is put on the first
            // frame. With both keys equal, delta is 0.
            if ( kEarlier == -1.0f )
            {
                earlier.MoveNext();
                kEarlier = earlier.Current.Key;
            }

            // When the time is past the last key, "later" has run off the end; it is put on
            // "earlier", the last frame, which is then held.
            if ( kLater == -1.0f )
                later = earlier;

            // delta is the fraction of the way from earlier to later. The > 0 test gives 0 for
            // equal keys and for the held last frame, where kLater is still -1.
            float delta = kLater - kEarlier > 0.0f ? ( time - kEarlier ) / ( kLater - kEarlier ) : 0.0f;

            for ( int i = 0; i < (int)BodyPartType.BP_SIZE; ++i )
            {
                _BodySprites[i].Position = Vector2.Lerp( earlier.Current.Value.Transforms[i].pos, 
                                                         later.Current.Value.Transforms[i].pos,
                                                         delta );
                // Angles are interpolated as plain numbers; for example, 0.2 to 0.6 at delta 0.5
                // gives 0.4.
                _BodySprites[i].Rotation = earlier.Current.Value.Transforms[i].angle +
                                                ( later.Current.Value.Transforms[i].angle -
                                                  earlier.Current.Value.Transforms[i].angle ) * delta;
            }

            if ( _BoardSprite != null )
            {
                // Slot BP_SIZE, one past the body parts, holds the snowboard transform in every
                // keyframe.
                int i = (int)BodyPartType.BP_SIZE;
                _BoardSprite.Position = Vector2.Lerp( earlier.Current.Value.Transforms[i].pos,
                                                        later.Current.Value.Transforms[i].pos,
                                                        delta );
                _BoardSprite.Rotation = earlier.Current.Value.Transforms[i].angle +
                                            ( later.Current.Value.Transforms[i].angle -
                                              earlier.Current.Value.Transforms[i].angle ) * delta;
            }

            // Only the node position follows the torso here; _Rotation is not updated.
            _Position = _BodySprites[(int)BodyPartType.BP_BODY].Position;
        }


        public void saveReplay( BinaryWriter writer )
        {
            // The type tag written here must match the check in loadReplay; the layout is count,
            // then per keyframe a time and BP_SIZE + 1 triples of X, Y, angle.
            writer.Write((int)ReplayObjectType.Ragdoll);
            // SortedList enumerates in ascending time, so keyframes are written in time order.
            // Each keyframe takes 4 bytes for the time plus 12 bytes per slot.
            writer.Write( _Keyframes.Count );
            foreach ( KeyValuePair<float, RagdollKeyframe> keyframe in _Keyframes )
            {
                writer.Write( keyframe.Key );
                for ( int i = 0; i <= (int)BodyPartType.BP_SIZE; ++i )
                {
                    writer.Write( keyframe.Value.Transforms[i].pos.X );
                    writer.Write( keyframe.Value.Transforms[i].pos.Y );
                    writer.Write( keyframe.Value.Transforms[i].angle );
                }
            }
        }

        /// <summary>
        /// Replaces all keyframes with those read. lastKey is only ever raised, to the largest time
        /// read, so the caller's starting value survives if it is larger. Returns false, having
        /// consumed the type tag, when the next object is not a ragdoll.
        /// </summary>
        public bool loadReplay( BinaryReader reader, ref float lastKey )
        {
            int objTypeFound = reader.ReadInt32();
            // Any other type is rejected before anything is read past it, leaving the current
            // keyframes untouched.
            if ( objTypeFound != (int)ReplayObjectType.Ragdoll )
                return false;
            int keyframeCount = reader.ReadInt32();
            clearKeyframes();
            for ( int j = 0; j < keyframeCount; ++j )
            {
                RagdollKeyframe rk = new RagdollKeyframe();
                float time = reader.ReadSingle();
                for ( int i = 0; i <= (int)BodyPartType.BP_SIZE; ++i )
                {
                    rk.Transforms[i].pos.X = reader.ReadSingle();
                    rk.Transforms[i].pos.Y = reader.ReadSingle();
                    rk.Transforms[i].angle = reader.ReadSingle();
                }
                _Keyframes[time] = rk;
                lastKey = Math.Max( lastKey, time );
            }
            return true;
        }

        /// <summary>
        /// Joint angles in degrees for the pose the bodies are built in. Each is the child's angle
        /// relative to its parent, so 180 on the head turns it a half turn from the torso. The
        /// method ends by setting this pose as the goal, so the ragdoll starts by holding the built
        /// pose.
        /// </summary>
        private void buildBasePose()
        {
            _BasePose = new RagdollPose();
            _BasePose.setJointPose( BodyPartType.BP_PELVIS, 0.0f );
            _BasePose.setJointPose( BodyPartType.BP_FEMUR_L, 20.0f );
            _BasePose.setJointPose( BodyPartType.BP_CALF_L, -20.0f );
            _BasePose.setJointPose( BodyPartType.BP_FEMUR_R, -20.0f );
            _BasePose.setJointPose( BodyPartType.BP_CALF_R, 20.0f );
            _BasePose.setJointPose( BodyPartType.BP_ARM_L, 70.0f );
            _BasePose.setJointPose( BodyPartType.BP_FOREARM_L, 30.0f );
            _BasePose.setJointPose( BodyPartType.BP_ARM_R, -70.0f );
            _BasePose.setJointPose( BodyPartType.BP_FOREARM_R, -30.0f );
            _BasePose.setJointPose( BodyPartType.BP_HEAD, 180.0f );
            _BasePose.setJointPose( BodyPartType.BP_BODY, 0.0f );
            setGoalPose( _BasePose );
        }

        /// <summary>
        /// Works depth-first. It creates this part's body at currentPos and currentAngle, then, for
        /// each joint, places and builds the child subtree and joins it with a revolute joint. It
        /// returns the body so the caller can join it in turn.
        /// </summary>
        private Box2DX.Dynamics.Body physicalizeBodyPartAndChildren( BodyPartType t, World physicsWorld, Vector2 currentPos, float currentAngle )
        {
            BodyPart bodyPart = _BodyParts[(int)t];
            Body body = bodyPart.physicalize( physicsWorld, currentPos, currentAngle );
            for ( int jointIndex = 0; jointIndex < bodyPart.getJointCount(); ++jointIndex )
            {
                Vector2 offset = Vector2.Zero;
                BodyPartType toJoint = BodyPartType.BP_BODY;
                bodyPart.getJointAt( jointIndex, ref offset, ref toJoint );
                if ( toJoint == BodyPartType.BP_NONE )
                    continue;
                // The anchor on this part: the joint offset in half-size units, scaled, rotated by
                // this part's angle, then added to its centre.
                offset = MathHelpers.rotateVector( offset * (bodyPart.FullSize * 0.5f), currentAngle );

                Vector2 halfSecondaryBodySize = _BodyParts[(int)toJoint].FullSize * 0.5f;

                float toJointAngle;
                float toJointAngleStrength;
                // The child is tilted from its parent by the base-pose angle for the child's type,
                // converted from degrees.
                _BasePose.getJointPose( toJoint, out toJointAngle, out toJointAngleStrength );
                toJointAngle = MathHelper.ToRadians( toJointAngle );
                // The child's centre sits ParentJointOffset of its half height beyond the anchor
                // along its own axis, so it hangs from its top end. For example, with the torso at
                // (0, 0), angle 0, size (0.5, 1) and pelvis offset (0, -0.8), the anchor is (0,
                // -0.4). A pelvis of height 0.4, offset 0.9 and angle 0 is then centred at (0,
                // -0.58).
                Vector2 secondaryJointOffset = MathHelpers.rotateVector( new Vector2( 0.0f, halfSecondaryBodySize.Y *
                    -_BodyParts[(int)toJoint].ParentJointOffset ), currentAngle + toJointAngle );
                Body bdy = physicalizeBodyPartAndChildren( toJoint, physicsWorld, currentPos + offset + secondaryJointOffset, currentAngle + toJointAngle );
                RevoluteJointDef rjDef = new RevoluteJointDef();
                // Initialize stores the bodies' current angle difference as the joint's reference,
                // so JointAngle is zero in this built pose. This is why goal poses are kept
                // relative to _BasePose.
                rjDef.Initialize( body, bdy, Box2DHelpers.Vector2ToVec2( currentPos + offset ) );
                rjDef.EnableLimit = true;
                // Limits come from the child's slot, in radians relative to the built pose.
                rjDef.LowerAngle = kBodyPartAngleLimits[(int)toJoint].X;
                rjDef.UpperAngle = kBodyPartAngleLimits[(int)toJoint].Y;
                rjDef.EnableMotor = true;
                rjDef.MotorSpeed = 0.0f;
                // This torque is only a starting value; each BodyPart.update sets the max torque
                // from strength, JointStrengthFactor and the curves.
                rjDef.MaxMotorTorque = 100000.0f;

                RevoluteJoint rj = physicsWorld.CreateJoint( rjDef ) as RevoluteJoint;
                // Giving the child its parent joint lets its update drive the motor and lets
                // poseCompare read it. The torso never gets one.
                _BodyParts[(int)toJoint].PhysicsParentJoint = rj;
            }

            return body;
        }

        /// <summary>
        /// Lower (X) and upper (Y) angle limits in radians for each child type, indexed by enum
        /// value. The torso entry is never read, since the torso is never a child.
        /// </summary>
        static Vector2[] kBodyPartAngleLimits =
        {
            new Vector2( MathHelper.ToRadians(-130.0f), MathHelper.ToRadians(23.0f) ),
            new Vector2( MathHelper.ToRadians(-23.0f), MathHelper.ToRadians(130.0f) ),
            new Vector2( MathHelper.ToRadians(-30.0f), MathHelper.ToRadians(70.0f) ),
            new Vector2( MathHelper.ToRadians(-70.0f), MathHelper.ToRadians(30.0f) ),
            new Vector2( MathHelper.ToRadians(-20.0f), MathHelper.ToRadians(20.0f) ),   //pelvis
            new Vector2( MathHelper.ToRadians(-60.0f), MathHelper.ToRadians(110.0f) ), //arm left
            new Vector2( MathHelper.ToRadians(-110.0f), MathHelper.ToRadians(60.0f) ), //arm right
            new Vector2( MathHelper.ToRadians(0.0f), MathHelper.ToRadians(0.0f) ), //body (n/a)
            new Vector2( MathHelper.ToRadians(-33.0f), MathHelper.ToRadians(120.0f) ), //left forearm
            new Vector2( MathHelper.ToRadians(-120.0f), MathHelper.ToRadians(33.0f) ), //right forearm
            new Vector2( MathHelper.ToRadians(-45.0f), MathHelper.ToRadians(45.0f) ),  //head
        };

        /// <summary>
        /// These are static, so they are shared by every Ragdoll: the base pose is built once, and
        /// the goal pose set on any instance drives all of them.
        /// </summary>
        static RagdollPose _BasePose = null;
        static RagdollPose _CurrentPose = new RagdollPose();

        /// <summary>
        /// One rigid part: its size and density, the joints to its child parts, its Box2D body, and
        /// the motor control for the joint to its parent.
        /// </summary>
        public class BodyPart
        {
            public BodyPart( Ragdoll parent ) 
            {
                _Parent = parent;
            }
			
            /// <summary>
            /// Stores the settings only; no body exists until physicalize is called.
            /// </summary>
            public void init( BodyPartType type, Vector2 size, float density,
                              float jointSpeed, float jointPower )
            {
                _Type = type;
                _FullSize = size;
                _Density = density;
                _ParentJointSpeed = jointSpeed;
                _ParentJointStrength = jointPower;
            }
			
            public BodyPartType BodyPartType
            {
                get
                {
                    return _Type;
                }
            }

            /// <summary>
            /// pos is in units of this part's half size. bpt names the child, or BP_NONE for a
            /// point that gets no joint.
            /// </summary>
            public void addJoint( Vector2 pos, BodyPartType bpt )
            {
                Joint j = new Joint( pos, bpt );
                _Joints.Add( j );
            }

            public int getJointCount()
            {
                return _Joints.Count;
            }

            /// <summary>
            /// Copies out the joint's offset and child type. An index not below getJointCount
            /// throws from the list.
            /// </summary>
            public void getJointAt( int index, ref Vector2 localOffset, ref BodyPartType partType )
            {
                Joint j = _Joints[index];
                localOffset = j.offset;
                partType = j.part;
            }

            /// <summary>
            /// Has the same effect as the PhysicsParentJoint setter.
            /// </summary>
            public void setPhysicsParentJoint( RevoluteJoint joint )
            {
                _PhysicsParentJoint = joint;
            }

            public Vector2 FullSize
            {
                get
                {
                    return _FullSize;
                }
                set
                {
                    _FullSize = value;
                }
            }

            /// <summary>
            /// Distance from the part's centre to its parent joint, as a fraction of its half
            /// height. It is 0.9 unless the XML gives a positive value.
            /// </summary>
            public float ParentJointOffset
            {
                get
                {
                    return _ParentJointOffset;
                }
                set
                {
                    _ParentJointOffset = value;
                }
            }

            /// <summary>
            /// Creates a dynamic box of the full size at pos and angle in the given world, and
            /// remembers the world for unPhysicalize. Mass follows from density and area.
            /// </summary>
            virtual public Body physicalize( World physicsWorld, Vector2 pos, float angle )
            {
                _World = physicsWorld;
                PolygonDef pd = new PolygonDef();
                pd.SetAsBox( _FullSize.X * 0.5f, _FullSize.Y * 0.5f );
                pd.Density = _Density;
                pd.Friction = 0.5f;
                pd.Restitution = 0.0f;
                // Ragdoll parts are in the rider's body category, and the mask leaves out bits 0
                // and 1, so parts never collide with each other.
                pd.Filter.CategoryBits = (ushort)PhysicsCategories.BoarderBody;
                pd.Filter.MaskBits = 0x00FC;
                // The restitution set above is replaced by this one.
                pd.Restitution = PhysicsConstants.RagdollRestitution;
                BodyDef bdef = new BodyDef();
                bdef.Position.Set( pos.X, pos.Y );
                bdef.Angle = angle;
                // The Box2D body points back to this BodyPart through its user data.
                bdef.UserData = this;
				bdef.LinearDamping = PhysicsConstants.RagdollLinearDamping;
				bdef.AngularDamping = PhysicsConstants.RagdollAngularDamping;
                _Body = _World.CreateBody( bdef );
                _Body.CreateShape( pd );
                _Body.SetMassFromShapes();
                return _Body;
            }

            /// <summary>
            /// Does nothing when there is no body, so a second call has no effect.
            /// </summary>
            virtual public void unPhysicalize()
            {
                if ( _Body != null )
                {
                    _World.DestroyBody( _Body );
                    _Body = null;
                }
            }

            public Body PhysicsBody
            {
                get
                {
                    return _Body;
                }
            }

            public RevoluteJoint PhysicsParentJoint
            {
                get
                {
                    return _PhysicsParentJoint;
                }
                set
                {
                    _PhysicsParentJoint = value;
                }
            }

            /// <summary>
            /// Length of the parent joint's reaction force from the last update. It is zero for a
            /// part without a parent joint, and before any update.
            /// </summary>
            public float PhysicsJointForce
            {
                get
                {
                    return _LastPhysicsForce;
                }
            }

            /// <summary>
            /// The union of the world bounds of all the body's shapes at its current transform. It
            /// stays as constructed when no body exists.
            /// </summary>
            public Elnevo.Graphics.AABB2 WorldAABB
            {
                get
                {
                    AABB2 aabb = new AABB2( false );
                    if ( _Body != null )
                    {
                        XForm trans = _Body.GetXForm();
                        for ( Shape shape = _Body.GetShapeList(); shape != null;
                            shape = shape.GetNext() )
                        {
                            Box2DX.Collision.AABB aabb2;
                            shape.ComputeAABB( out aabb2, trans );
                            aabb.expandToInclude( Box2DHelpers.Vec2ToVector2( aabb2.LowerBound ) );
                            aabb.expandToInclude( Box2DHelpers.Vec2ToVector2( aabb2.UpperBound ) );
                        }
                    }
                    return aabb;
                }
            }

            /// <summary>
            /// Turns the parent joint's motor into a proportional controller toward the goal angle,
            /// then sets its torque cap. GetReactionForce is given the inverse step length. Parts
            /// without a parent joint, such as the torso, do nothing.
            /// </summary>
            virtual public void update( float time, RagdollPose goalPose, float jointStrengthFactor )
            {
                // Grab strength
                if ( _PhysicsParentJoint != null )
                {
                    // Get the last force
                    _LastPhysicsForce = _PhysicsParentJoint.GetReactionForce( 1.0f / time ).Length();

                    float angle = _PhysicsParentJoint.JointAngle;

                    // Ok now let's move it towards the correct angle
                    float prot;
                    float protStrength;
                    goalPose.getJointPose( _Type, out prot, out protStrength );
                    prot = MathHelper.ToRadians( prot );

                    _PhysicsParentJoint.EnableMotor( true );
                    // Speed = angle error × _ParentJointSpeed / step × slopiness, so with enough
                    // torque the joint closes _ParentJointSpeed of the error in one step. For
                    // example, error 0.2 rad, speed 0.5, step 1/60 and slopiness 1 give 6 rad/s,
                    // covering 0.1 rad.
                    _PhysicsParentJoint.MotorSpeed = (prot - angle) * _ParentJointSpeed / time * _MotorSlopiness;
                    float jointStrengthFactor2 = 1.0f;
                    // Without a factor curve, the torque is not scaled by load.
                    if ( _JointForceFactorCurve != null )
                    {
                        jointStrengthFactor2 = _JointForceFactorCurve.Evaluate( _LastPhysicsForce );
                    }
                    // A load whose delay exceeds the running one restarts the timer and records
                    // the current factor. Until the timer runs out, the factor is capped at that
                    // recorded value; then the goal is cleared to 0, so any new delay starts
                    // afresh. For example, a hit giving a delay of 0.5 s and a factor of 0.3 keeps
                    // the factor at most 0.3 for the next 0.5 s.
                    if ( _JointForceDelayCurve != null )
                    {
                        float delayTime = _JointForceDelayCurve.Evaluate( _LastPhysicsForce );
                        if ( delayTime > _JointForceDelayGoalTime )
                        {
                            _JointForceDelayGoalTime = delayTime;
                            _JointForceDelayTime = 0.0f;
                            _JointForceDelayAmt = jointStrengthFactor2;
                        }
                        if ( _JointForceDelayTime < _JointForceDelayGoalTime )
                        {
                            _JointForceDelayTime += time;
                            if ( _JointForceDelayTime >= _JointForceDelayGoalTime )
                                _JointForceDelayGoalTime = 0.0f;
                            jointStrengthFactor2 = Math.Min( jointStrengthFactor2, _JointForceDelayAmt );
                        }
                    }
                    // Final cap = part strength × the ragdoll's JointStrengthFactor × load factor.
                    _PhysicsParentJoint.SetMaxMotorTorque( _ParentJointStrength * jointStrengthFactor * jointStrengthFactor2 );
                }
            }

            public Curve JointForceFactorCurve
            {
                set
                {
                    _JointForceFactorCurve = value;
                }
            }

            public Curve JointForceDelayCurve
            {
                set
                {
                    _JointForceDelayCurve = value;
                }
            }

            /// <summary>
            /// Scales motor speed; immobilizeSnowboard sets it to 0.2 and mobilizeSnowboard to 1.
            /// </summary>
            public float MotorSlopiness
            {
                get
                {
                    return _MotorSlopiness;
                }
                set
                {
                    _MotorSlopiness = value;
                }
            }

            Ragdoll _Parent;
            BodyPartType _Type;
            Vector2 _FullSize;

            /// <summary>
            /// A link to a child part, or a BP_NONE point, at an offset in this part's half-size
            /// units.
            /// </summary>
            class Joint
            {

                public Vector2 offset;
                public BodyPartType part;

                public Joint( Vector2 o, BodyPartType t )
                {
                    offset = o;
                    part = t;
                }
            }
            List<Joint> _Joints = new List<Joint>();
            float _Density;

            float _ParentJointSpeed = 0.5f;
            float _ParentJointStrength = 8.0f;
            float _ParentJointOffset = 0.9f;
            /// <summary>
            /// The factor cap held during a delay.
            /// </summary>
            float _JointForceDelayAmt = 1.0f;


            World _World = null;
            Body _Body = null;
            RevoluteJoint _PhysicsParentJoint = null;
            float _LastPhysicsForce = 0.0f;
            Curve _JointForceFactorCurve = null;
            Curve _JointForceDelayCurve = null;
            /// <summary>
            /// Time elapsed in the current delay, followed by the delay's length; a length of 0
            /// means no delay is running.
            /// </summary>
            float _JointForceDelayTime = 0.0f;
            float _JointForceDelayGoalTime = 0.0f;
            float _MotorSlopiness = 1.0f;
        }

		private Microsoft.Xna.Framework.Game _Game;
		
        /// <summary>
        /// Indexed by BodyPartType value, as is _BodySprites.
        /// </summary>
        private BodyPart[] _BodyParts = new BodyPart[(int)BodyPartType.BP_SIZE];
		/// <summary>
		/// Set from the constructor argument before physicalize reads it.
		/// </summary>
		private bool _BuildSnowboard = true;
        private Snowboard _Snowboard = null;
        /// <summary>
        /// The bindings pin each calf bottom to the board. They are null until physicalize makes
        /// them, and null again after unPhysicalize.
        /// </summary>
        private RevoluteJoint _SnowboardBindingLeft = null;
        private RevoluteJoint _SnowboardBindingRight = null;
        private PixelSpriteNode[] _BodySprites = new PixelSpriteNode[(int)BodyPartType.BP_SIZE];
        private PixelSpriteNode _BoardSprite = null;
        private int _BoardSpriteWidth;
        private int _BoardSpriteHeight;
        /// <summary>
        /// Pixel copies of the board texture and its mask, used only by setBoardHSV.
        /// </summary>
        private Color[] _BoardTextureMask;
        private Color[] _BoardTextureBase;
        private Effect _SpriteEffect;
        /// <summary>
        /// Scales every part's motor torque; see JointStrengthFactor.
        /// </summary>
        private float _JointStrengthFactor = 1.0f;

        /// <summary>
        /// Recorded keyframes sorted by time, which setPlaybackTime's forward walk relies on.
        /// </summary>
        private SortedList<float, RagdollKeyframe> _Keyframes = new SortedList<float,RagdollKeyframe>();
    }
}
