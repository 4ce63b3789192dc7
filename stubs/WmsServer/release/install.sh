#!/bin/sh
# Prepare script of the WMS server stand-in's release 2.0: leaves its trace beside itself.
echo "FENDANIA WMS client release 2.0 prepared $(date)" > installed.txt
