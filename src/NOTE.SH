#!/bin/sh
# Run by the "take a note" voice command: appends a line to notes.txt in the working directory.
echo "Pluto took a note at $(date)" >> notes.txt
