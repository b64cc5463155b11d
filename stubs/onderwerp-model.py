#!/usr/bin/python3
# Stand-in for the subject-selection model of the add-on "Onderwerp selecteren", which cannot be
# had here. It writes an ONNX file with the input and output that src/Onderwerp.cs feeds and
# reads: a planar 1x3x1024x1024 float input, normalised with the ImageNet mean and deviation, and a
# 1x1x1024x1024 output of raw values that Onderwerp turns into opacity with a sigmoid. The mask is
# computed from the pixels: how far each pixel is from white, so a dark shape on white becomes the
# subject. Needs Debian's python3-onnx.  Usage: stubs/onderwerp-model.py onderwerp.onnx
import sys
import numpy
import onnx
from onnx import TensorProto, helper, numpy_helper

maat = 1024
gemiddelde = numpy.array([0.485, 0.456, 0.406], numpy.float32).reshape(1, 3, 1, 1)
standaard = numpy.array([0.229, 0.224, 0.225], numpy.float32).reshape(1, 3, 1, 1)
vast = [
    numpy_helper.from_array(standaard, "standaard"),
    numpy_helper.from_array(gemiddelde, "gemiddelde"),
    numpy_helper.from_array(numpy.array(1, numpy.float32), "een"),
    numpy_helper.from_array(numpy.array([1], numpy.int64), "kanalen"),
    numpy_helper.from_array(numpy.array(0.3, numpy.float32), "drempel"),
    numpy_helper.from_array(numpy.array(30, numpy.float32), "steilte"),
]
stappen = [
    helper.make_node("Mul", ["invoer", "standaard"], ["geschaald"]),
    helper.make_node("Add", ["geschaald", "gemiddelde"], ["kleur"]),          # terug naar 0..1
    helper.make_node("Sub", ["een", "kleur"], ["afstand"]),                   # 0 op wit
    helper.make_node("ReduceSum", ["afstand", "kanalen"], ["donker"], keepdims=1),
    helper.make_node("Sub", ["donker", "drempel"], ["boven"]),
    helper.make_node("Mul", ["boven", "steilte"], ["masker"]),
]
graaf = helper.make_graph(
    stappen, "onderwerp",
    [helper.make_tensor_value_info("invoer", TensorProto.FLOAT, [1, 3, maat, maat])],
    [helper.make_tensor_value_info("masker", TensorProto.FLOAT, [1, 1, maat, maat])],
    vast)
model = helper.make_model(graaf, opset_imports=[helper.make_opsetid("", 13)])
onnx.checker.check_model(model)
onnx.save(model, sys.argv[1])
