/*
 * Gets a storage device from the guide's device selector and opens a named container on it,
 * reporting each outcome through the ConnectionCallback. connect starts the asynchronous selector
 * unless a device is already chosen or a request is outstanding; if the guide is already visible,
 * the request is deferred and Update repeats it once the guide closes. connectCallback handles the
 * selector's result: when forced, it reopens the selector until a connected device is picked;
 * otherwise it opens the container and reports true, or reports false. Connected is the shared
 * test that a device is set, still attached and has an open container. disconnect disposes the
 * container and forgets the device so the next connect shows the selector again.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;

using System.IO;
using System.Security.Cryptography;

using Elnevo.Threading;

namespace Elnevo.Storage {
    public class StorageManager : GameComponent ,IStorageManagerService {
        /// <summary>
        /// Device returned by the selector; null until one is chosen, after disconnect, or after
        /// the container failed to open.
        /// </summary>
        private StorageDevice _Device;
        /// <summary>
        /// True while a selector request is outstanding, so connect does not start a second one.
        /// </summary>
        private bool _InGuide;
        /// <summary>
        /// When true, a cancelled or detached selection reopens the selector instead of reporting
        /// false.
        /// </summary>
        private bool _ForceDevice;
        /// <summary>
        /// Set when connect is called while the guide is visible; Update then replays connect with
        /// the stored force flag.
        /// </summary>
        private bool _WaitingForGuide = false;
        private StorageContainer _Container = null;
        private ConnectionCallback _ConnectCallback = null;
        /// <summary>
        /// Name given to OpenContainer, so it must be set before connect opens the container.
        /// </summary>
        private string _ContainerName = "NoName";
        public StorageManager(Game game)
            : base(game) {
                game.Services.AddService(typeof(IStorageManagerService), this);
                
        }
        public override void Initialize() {
            base.Initialize();
        }
        public override void Update(GameTime gameTime) {
            base.Update(gameTime);
            // Retries the deferred connect on the first update after the guide closes.
            if ((!Guide.IsVisible) && _WaitingForGuide) {
                _WaitingForGuide = false;
                connect(_ForceDevice);
            }
        }
        public void connect(bool force) {
            if (Connected) {
                if (_ConnectCallback != null)
                    _ConnectCallback.Invoke(true);
                return;
            } else {
                // A device that is set but removed is reported as false here; the selector below
                // is not shown again while _Device stays set, so disconnect clears it.
                if (_Device != null && !_Device.IsConnected && _ConnectCallback != null)
                    _ConnectCallback.Invoke(false);

            }
            _ForceDevice = force;
            if (Guide.IsVisible)
                _WaitingForGuide = true;
            else {
                if (_Device == null && !_InGuide) {
                    // The result arrives later in connectCallback; the container reference is
                    // dropped so Connected stays false until that callback opens a new one.
                    Guide.BeginShowStorageDeviceSelector(new AsyncCallback(connectCallback), null);
                    _InGuide = true;
                    _Container = null;
                }
            }
        }

        public void disconnect() {
            if (_Container != null) {
                _Container.Dispose();
                _Container = null;
            }
            if (_Device != null) {
                _Device = null;
            }
            _InGuide = false;
        }

        /// <summary>
        /// Clears the container reference whenever the device is missing or detached, so Path
        /// cannot return the path of a container on a removed device.
        /// </summary>
        public bool Connected {
            get {
                if (_Device == null) {
                    _Container = null;
                    return false;
                } else {
                    if (!_Device.IsConnected) {
                        _Container = null;
                        return false;
                    } else {
                        if (_Container == null)
                            return false;
                        return true;
                    }
                }
            }
        }

        public string Path {
            get {
                if (Connected) {
                    return _Container.Path;
                } else {
                    return null;
                }
            }
        }

        public ConnectionCallback ConnectedCallback {
            set { _ConnectCallback = value; }
        }

        public string ContainerName {
            get { return _ContainerName; }
            set { _ContainerName = value; }
        }

        private void connectCallback(IAsyncResult res) {

            _InGuide = false;
            // A null device and a detached device are handled alike below: reshow the selector
            // when forced, otherwise report false.
            _Device = Guide.EndShowStorageDeviceSelector(res);
            if (_Device == null) {
                if (_ForceDevice) {
                    Guide.BeginShowStorageDeviceSelector(new AsyncCallback(connectCallback), null);
                    _InGuide = true;
                } else {
                    //NOT CONNECTED
                    if (_ConnectCallback != null)
                        _ConnectCallback.Invoke(false);
                    
                }
            } else if (!_Device.IsConnected) {
                if (_ForceDevice) {
                    Guide.BeginShowStorageDeviceSelector(new AsyncCallback(connectCallback), null);
                    _InGuide = true;
                } else {
                    //NOT CONNECTED
                    if (_ConnectCallback != null)
                        _ConnectCallback.Invoke(false);
                }
            } else {
                try {
                    // If opening fails, the device is forgotten so a later connect shows the
                    // selector again.
                    _Container = _Device.OpenContainer(_ContainerName);
                    if (_ConnectCallback != null)
                        _ConnectCallback.Invoke(true);
                } catch (Exception) {
                    _Device = null;
                    _Container = null;
                    if (_ConnectCallback != null)
                        _ConnectCallback.Invoke(false);
                }
            }
        }
    }
}
