/*
 * Holds one livery read from an aircraft folder: its title, its variation and the suffixes that
 * select its model, texture, panel and thumbnail locations. Model, texture and thumbnail paths are
 * built on first request and cached in fields, so later changes to the suffix fields do not change
 * them. ApplyFilter matches a search string against the text fields. CompareTo orders liveries by
 * category, aircraft folder, title and then variation. Equality is by reference, so two liveries
 * with identical data stay distinct.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WhereAreMyAircraft {
    public class Livery : IComparable<Livery> {
        public List<String> acdata; // raw data from .cfg file
        public DirectoryInfo aircraftdir;
        public string title;
        public string modelName;
        public string textureName;
        public string panelName;
        public string thumbnailName;
        private string modelDirectory;
        private string textureDirectory;
        public string thumbFile;
        public bool hoistable; // hoistable apparatus attached
        public double cgHeight;
        public string uiVariation = "";
        public string categoryDir = "";

        public Livery() {
            title = "";
            acdata = new List<string>();
            textureName = null;
            panelName = null;
            thumbnailName = null;
            categoryDir = "Unknown";
        }


        public Livery(DirectoryInfo aircraftdir) {
            title = "";
            this.aircraftdir = aircraftdir;
            acdata = new List<string>();
            textureName = null;
            panelName = null;
            thumbnailName = null;
            // The category is the name of the folder that contains the aircraft folder.
            categoryDir = aircraftdir.Parent.Name;
        }

        public bool hasPanel() {
            if (panelName == null)  return false;
            // Looks for panel.<panelName>, then panel.cfg inside it, under the aircraft folder.
            // For example, a panelName of 1 gives panel.1 and then panel.cfg.
            return File.Exists(aircraftdir.FullName + Path.DirectorySeparatorChar + "panel." + panelName + Path.DirectorySeparatorChar + "panel.cfg");
        }
        public bool hasTextureDirectory() {
            if (textureName == null) return false;
            // The null check runs first because getTextureDirectory reads textureName.Length.
            return Directory.Exists(getTextureDirectory());
        }

        public bool hasThumbnailFile() {
            return File.Exists(getThumbnailFile());
        }

        public string getThumbnailFile() {

            if (thumbFile == null) {
                // A thumbnail name is resolved against the aircraft folder and normalised by
                // GetFullPath. Otherwise thumbnail.jpg in the texture folder is used, which needs
                // textureName to be set.
                if (thumbnailName != null && thumbnailName.Length > 0 ) {
                    thumbFile = Path.GetFullPath(aircraftdir.FullName + Path.DirectorySeparatorChar + thumbnailName);
                } else {
                    thumbFile = getTextureDirectory() + Path.DirectorySeparatorChar + "thumbnail.jpg";
                }
            }
            return thumbFile; // use the cache no need to re-construct
        }
        public string getModelDirectory() {
            if (modelDirectory == null) {
                modelDirectory = aircraftdir.FullName + Path.DirectorySeparatorChar + "model";
                // some models have a special suffix
                if (modelName.Length > 0) {
                    modelDirectory = modelDirectory + "." + modelName;
                }
            }
            return modelDirectory;
        }

        public string getTextureDirectory() {
            if (textureDirectory == null) {
                textureDirectory = aircraftdir.FullName + Path.DirectorySeparatorChar + "texture";
                // some models have a special suffix
                if (textureName.Length > 0) {
                    textureDirectory = textureDirectory + "." + textureName;
                }
            }
            return textureDirectory;
        }

        public bool ApplyFilter(string filter) {
            // Each field is lower-cased before the substring test, but the filter is used as
            // given, so a match depends on the caller passing a lower-case filter.
            if (filter == null || filter.Length == 0) return true; // no filter

            if (title.ToLower().Contains(filter)) return true;
            if (uiVariation.ToLower().Contains(filter)) return true;
            if (aircraftdir.Name.ToLower().Contains(filter)) return true;

            return false;
        }

        public override bool Equals(System.Object obj) {
            // If parameter is null return false.
            if (obj == null) return false;

            // If parameter cannot be cast to Livery return false.
            Livery p = obj as Livery;
            if ((object)p == null) return false;
            else return ReferenceEquals(this, p);
        }
        // If you override Equals(object) you should always override GetHashCode() as well!
        public override int GetHashCode() {
            return base.GetHashCode();
        }


        /* 
         * compare  aircraft type and livery for sort
         */
        public int CompareTo(Livery compareLivery) {

            if (compareLivery == null) {
                // A null livery sorts before this one.
                return 1;
            } else {
                // Each later key is compared only when all earlier keys tie. The folder key is
                // skipped if either livery has no aircraftdir.
                int ret = this.categoryDir.CompareTo(compareLivery.categoryDir);
                if (ret == 0 && this.aircraftdir != null && compareLivery.aircraftdir != null) { 
                    ret =  aircraftdir.Name.CompareTo(compareLivery.aircraftdir.Name);
                }
                if (ret == 0) {
                    ret = title.CompareTo(compareLivery.title);
                }
                if (ret == 0) { 
                    ret = this.uiVariation.CompareTo(compareLivery.uiVariation);
                }

                return ret;

            }
        }

    }

}
