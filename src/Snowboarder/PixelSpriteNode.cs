/*
 * Turns a rectangle of a sprite texture into 3D vertices, one for each pixel whose alpha is at
 * least half, with depth and normals read from a matching height texture. Each constructor gathers
 * the textures, size, rotation and depth scale (the second reads them from an XML file) and then
 * calls _buildVertBuffer. That method builds local positions, normals and UVs, grows the bounding
 * box and fills the world-space array. updateGlobalVerts re-transforms the local data by the full
 * rotation, the world position and BaseZ, but only while the dirty flag is set. The Position,
 * Rotation, FullRotation and BaseZ setters set that flag. GlobalVerts exposes the result.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.Scene;
using Elnevo.Splines;
using Elnevo.Graphics;
using Elnevo.Messaging;
using System.Xml;
using Elnevo.Utilities;

namespace Snowboarder
{
	public class PixelSpriteNode : SceneNode2D
	{
		public PixelSpriteNode( SceneNode2D parent, SceneView2D view, Vector2 position, Vector3 rot, Texture2D texture, Texture2D heightTex, Rectangle diffuseRect, Rectangle specRect, Effect effect, Vector2 size, float depthScale, float viewportHeight ) :
			base( parent, view, position, 0f )
		{
			_BaseTextureName = texture.Name;
			// The box is cleared so that it holds only the pixel offsets added while building.
			_AABB.clear();
			_DepthScale = depthScale;
			_Size = size;
			_FullRot = rot;

			_SpriteTexture = texture;

			_buildVertBuffer( heightTex, diffuseRect, specRect );
		}

		public PixelSpriteNode( SceneNode2D parent, SceneView2D view, ContentManager content, string xmlFile, Vector2 position, Vector3 rot, Vector2 size, float viewportHeight ) :
			base(parent, view, position, 0f)
		{
			_AABB.clear();
			XmlDocument xmlDoc = new XmlDocument();
			// With no resolver, external resources referenced by the XML are not fetched while
			// loading.
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(FileFinder.getFullPathTo(xmlFile));
			XmlElement root = xmlDoc.DocumentElement;
			// On a missing or wrongly named root element, the constructor logs and returns,
			// leaving the vertex arrays unbuilt.
			if(root == null)
			{
				Console.WriteLine("ERROR! no root element in XML document: " + xmlFile);
				return;
			}
			if(root.Name != "PixelSpriteNode")
			{
				Console.WriteLine("ERROR! xml file is not a PixelSpriteNode! file: " + xmlFile);
				return;
			}

			_Size = size;
			_FullRot = rot;

			Texture2D heightTex = null;
			Rectangle diffuseRect = new Rectangle();
			Rectangle specRect = new Rectangle();

			foreach(XmlElement e in root.ChildNodes.OfType<XmlElement>())
			{
				if (e.Name == "Texture")
				{
					string texName = e.GetAttribute("name");
					// The depth texture name defaults to the texture name plus "_h": "tree" loads
					// Textures/tree and Textures/tree_h.
					string texDepthName = e.HasAttribute("depthname") ? e.GetAttribute("depthname") : texName + "_h";
					_SpriteTexture = content.Load<Texture2D>("Textures/" + texName);
					heightTex = content.Load<Texture2D>("Textures/" + texDepthName);

					_BaseTextureName = texName;
					_BaseDepthName = texDepthName;
				}
				else if (e.Name == "Settings")
				{
					// depthScale defaults to 1 when the attribute is absent.
					_DepthScale = XmlValueParser.parseFloat(e, "depthScale", 1f);
					diffuseRect = XmlValueParser.parseRectangle(e, "diffuserect");
					specRect = XmlValueParser.parseRectangle(e, "specrect");
				}
			}

			_buildVertBuffer( heightTex, diffuseRect, specRect );
		}

		private void _buildVertBuffer( Texture2D heightTex, Rectangle diffRect, Rectangle specRect )
		{
			// Textures are unbound first, because GetData can't read a texture that is still set on
			// the device.
			_SpriteTexture.GraphicsDevice.Textures[0] = null;
			// Texture slots 0 to 2 are all cleared before GetData reads the sprite texture.
			_SpriteTexture.GraphicsDevice.Textures[1] = null;
			_SpriteTexture.GraphicsDevice.Textures[2] = null;

			// The node's pixel grid is the size of the diffuse rectangle. Indexing and UV
			// normalisation use the full texture size.
			_Width = diffRect.Width;
			_Height = diffRect.Height;
			int width = _SpriteTexture.Width;
			int height = _SpriteTexture.Height;

			Color[] data = new Color[width * height];
			lock( _SpriteTexture.GraphicsDevice ) _SpriteTexture.GetData<Color>( data );

			// The first pass only counts qualifying pixels so the arrays can be sized exactly. The
			// second pass repeats the same alpha test to fill them.
			_VertCount = 0;
			for( int y = 0; y < _Height; y++ )
			{
				for( int x = 0; x < _Width; x++ )
				{
					int dataX = diffRect.X + x;
					int dataY = diffRect.Y + y;
					// Color.A is a byte, so it is scaled to 0..1 before the test for half opacity.
					if( data[dataY * width + dataX].A / 255f >= 0.5f )
					{
						_VertCount++;
					}
				}
			}

			// Converts pixels to world units: size (24, 12) over a 12×12 rectangle gives 2 per
			// pixel in x and 1 in y. cullRadius is 2.2 times the larger value, 4.4 in that case,
			// and is stored in UV1.z.
			Vector2 scaleForSize = _Size / new Vector2(_Width, _Height);
			float cullRadius = Math.Max( scaleForSize.X, scaleForSize.Y ) * 2.2f;
			
			_GlobalVerts = new VertPosUV4UV4ColNorm[_VertCount];
			_LocalVertPos = new Vector3[_VertCount];
			_LocalVertNorms = new Vector3[_VertCount];

			int vertIndex = 0;

			// Half a texel moves each UV to its pixel's centre: for a texture 256 wide, halfUVx =
			// 0.5 / 256.
			float halfUVx = 0.5f / width;
			float halfUVy = 0.5f / height;

			// The height data is read with the sprite texture's width and the same index as the
			// sprite pixel, so the height texture must have the same layout as the sprite texture.
			Color[] heightData = new Color[heightTex.Width * heightTex.Height];
			lock( heightTex.GraphicsDevice ) heightTex.GetData<Color>( heightData );

			for( int y = 0; y < _Height; y++ )
			{
				for( int x = 0; x < _Width; x++ )
				{
					int dataIndex = (diffRect.Y + y) * width + (diffRect.X + x);
					if( data[dataIndex].A / 255f >= 0.5f )
					{
						// Integer halving centres the grid: for width 12, x = 0 gives -6 pixels
						// and x = 11 gives +5. y is flipped so that row 0 lies at the top.
						Vector2 offset = new Vector2((x - _Width / 2) * scaleForSize.X, (_Height / 2 - y) * scaleForSize.Y);
						Vector2 texCoord = new Vector2((float)(diffRect.X + x) / (float)width, (float)(diffRect.Y + y) / (float)height) + new Vector2(halfUVx, halfUVy);
						// Specular UVs use the same pixel position inside specRect, so a second
						// region of the same texture can supply specular data.
						Vector2 specCoord = new Vector2((float)(specRect.X + x) / (float)width, (float)(specRect.Y + y) / (float)height) + new Vector2(halfUVx, halfUVy);
						// A red value of 128 means zero depth. R = 255 gives +0.498 × depthScale
						// and R = 0 gives -0.502 × depthScale.
						float depthValue = (128 - heightData[dataIndex].R) / 255f * -_DepthScale;
						Vector3 norm = _calcNormal( diffRect, x, y, width, height, scaleForSize, heightData );

						// UV1.z carries the cull radius. UV2.zw stays zero until updateGlobalVerts
						// writes the rotation's cosine and sine there.
						_GlobalVerts[vertIndex] = new VertPosUV4UV4ColNorm( new Vector3( offset, depthValue ), new Vector4( texCoord, cullRadius, 0f ), new Vector4( specCoord, 0f, 0f ), Color.White, norm );
						_LocalVertPos[vertIndex] = new Vector3( offset, depthValue );
						_LocalVertNorms[vertIndex] = norm;
						
						// The box grows by the 2D offset only, ignoring depth and rotation.
						_AABB.expandToInclude( ref offset );

						vertIndex++;
					}
				}
			}

			// Setting the flag makes the following call transform the newly built vertices.
			_VertsDirty = true;

			updateGlobalVerts();
		}

		public void updateGlobalVerts()
		{
			// Skips the per-vertex transform when no transform setter has run since the last
			// update.
			if( !_VertsDirty ) return;
			// Rotates about X, then Y, then Z, then moves to the world position at height BaseZ.
			Matrix transformMatrix = Matrix.CreateRotationX( _FullRot.X ) *
									 Matrix.CreateRotationY( _FullRot.Y ) *
									 Matrix.CreateRotationZ( _FullRot.Z ) *
									 Matrix.CreateTranslation( new Vector3(WorldPosition, _BaseZ) );
			for( int i = 0; i < _VertCount; i++ )
			{
				_GlobalVerts[i].Position = Vector3.Transform( _LocalVertPos[i], transformMatrix );
				_GlobalVerts[i].Normal = Vector3.TransformNormal( _LocalVertNorms[i], transformMatrix );
				// Keeps the specular UV and stores the cosine and sine of the negated Z rotation:
				// Z = π/2 gives (0, -1).
				_GlobalVerts[i].UV2 = new Vector4( _GlobalVerts[i].UV2.X, _GlobalVerts[i].UV2.Y, (float)Math.Cos(-_FullRot.Z), (float)Math.Sin(-_FullRot.Z) );
			}

			_VertsDirty = false;
		}

		private Vector3 _calcNormal( Rectangle diffRect, int x, int y, int width, int height, Vector2 scaleForSize, Color[] heightData )
		{
			int dataX = diffRect.X + x;
			int dataY = diffRect.Y + y;
			// Central differences on height: inner pixels span two pixels, while edge pixels reuse
			// their own height and span one. A flat field gives lr = (2sx, 0, 0) and ud = (0, 2sy,
			// 0), whose cross product normalises to (0, 0, 1).
			float leftHeight = (128 - heightData[dataY * width + (x > 0 ? dataX - 1 : dataX)].R) / 255f * -_DepthScale;
			float rightHeight = (128 - heightData[dataY * width + (x < diffRect.Width - 1 ? dataX + 1 : dataX)].R) / 255f * -_DepthScale;
			Vector3 lr = new Vector3( (x > 0 && x < diffRect.Width - 1 ? 2 : 1) * scaleForSize.X, 0, rightHeight - leftHeight );
			// The row above counts as up, because the offsets flip y so that smaller rows lie
			// higher.
			float upHeight = (128 - heightData[(y > 0 ? dataY - 1 : dataY) * width + dataX].R) / 255f * -_DepthScale;
			float downHeight = (128 - heightData[(y < diffRect.Height - 1 ? dataY + 1 : dataY) * width + dataX].R) / 255f * -_DepthScale;
			Vector3 ud = new Vector3( 0, (y > 0 && y < diffRect.Height - 1 ? 2 : 1) * scaleForSize.Y, upHeight - downHeight );

			return Vector3.Normalize( Vector3.Cross( lr, ud ) );
		}

		public override void drawMe(GraphicsDevice device, GameTime time, BasicEffect basicEffect, SceneCamera2D camera)
		{
			base.drawMe(device, time, basicEffect, camera);
		}

		public void drawNow( GraphicsDevice gd, GameTime gt, BasicEffect be, AABB2 camAABB, string techniqueName, float viewportHeight ) { }

		#region shortcuts

		public Texture2D SpriteTexture { get { return _SpriteTexture; } set { _SpriteTexture = value; } }
		public VertPosUV4UV4ColNorm[] GlobalVerts { get { return _GlobalVerts; } }
		/// <summary>
		/// Changing BaseZ marks the vertices dirty. They move only on the next updateGlobalVerts
		/// call.
		/// </summary>
		public float BaseZ { get { return _BaseZ; } set { _BaseZ = value; _VertsDirty = true; } }

		public override float Rotation
		{
			get
			{
				return base.Rotation;
			}
			set
			{
				base.Rotation = value;
				// Setting Rotation replaces the full rotation with a Z-only one, which drops any X
				// or Y rotation set through FullRotation.
				_FullRot = new Vector3( 0, 0, value );
				_VertsDirty = true;
			}
		}

		public override Vector2 Position
		{
			get
			{
				return base.Position;
			}
			set
			{
				base.Position = value;
				_VertsDirty = true;
			}
		}

		public Vector3 FullRotation { get { return _FullRot; } set { _FullRot = value; _VertsDirty = true; } }
		public float DepthScale { get { return _DepthScale; } }
		public string BaseTextureName { get { return _BaseTextureName; } }
		public string BaseDepthName { get { return _BaseDepthName; } }
		public bool CastShadows { get { return _CastShadows; } set { _CastShadows = value; } }

		#endregion

		private string _BaseTextureName;
		private string _BaseDepthName;

		private Vector2 _Size = Vector2.One;
		/// <summary>
		/// _buildVertBuffer overwrites these from the diffuse rectangle's size.
		/// </summary>
		private int _Width = 12;
		private int _Height = 12;
		private Vector2 _ScaleForSize = Vector2.One;
		private float _DepthScale = 1f;

		private VertPosUV4UV4ColNorm[] _GlobalVerts;
		private Vector3[] _LocalVertPos;
		private Vector3[] _LocalVertNorms;
		private int _VertCount;
		private float _BaseZ;
		private Vector3 _FullRot = Vector3.Zero;

		private bool _CastShadows = true;

		/// <summary>
		/// Starts true. Every transform-related setter sets it again, and updateGlobalVerts clears
		/// it.
		/// </summary>
		private bool _VertsDirty = true;

		private Texture2D _SpriteTexture;
	}
}
